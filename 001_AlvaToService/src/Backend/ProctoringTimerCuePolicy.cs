/*
 * Maps a proctoring timer event name and its JSON payload to a cue made of a kind and a positive
 * integer value. Unknown events and unusable values yield null.
 */
namespace AlvaTo.Service.Backend;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

internal static class ProctoringTimerCuePolicy
{
    /// <summary>
    /// Start-countdown reads value, then countdown, then falls back to 5. Auto-end-countdown has no
    /// default, so a payload with neither field gives null.
    /// </summary>
    public static TimerCue? Resolve(string eventName, JsonElement payload)
        => eventName switch
        {
            "proctoring:extend-time" => Create(
                "extend-time",
                MediaServerPayloadSourcePolicy.TryGetInt32(payload, "addMinutes")),
            "proctoring:start-countdown" => Create(
                "start-countdown",
                MediaServerPayloadSourcePolicy.TryGetInt32(payload, "value") ??
                MediaServerPayloadSourcePolicy.TryGetInt32(payload, "countdown") ?? 5),
            "proctoring:auto-end-countdown" => Create(
                "auto-end-countdown",
                MediaServerPayloadSourcePolicy.TryGetInt32(payload, "value") ??
                MediaServerPayloadSourcePolicy.TryGetInt32(payload, "countdown")),
            _ => null,
        };

    /// <summary>
    /// Zero, negative and missing values are all rejected. For example, addMinutes 0 yields no cue.
    /// </summary>
    private static TimerCue? Create(string kind, int? value)
        => value is > 0 ? new TimerCue(kind, value.Value) : null;

    public readonly record struct TimerCue(string Kind, int Value);
}
