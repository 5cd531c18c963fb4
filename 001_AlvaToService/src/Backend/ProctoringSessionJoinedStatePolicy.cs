/*
 * Maps a joined payload's phase, or its state when phase is absent, to a lowercase session state
 * name.
 */
using System.Text.Json;

namespace AlvaTo.Service.Backend;

internal static class ProctoringSessionJoinedStatePolicy
{
    public static string Normalize(JsonElement payload)
    {
        var rawState = MediaServerPayloadSourcePolicy.TryGetString(payload, "phase", trim: false)
            ?? MediaServerPayloadSourcePolicy.TryGetString(payload, "state", trim: false);
        // Matching ignores case and surrounding whitespace, so " in_progress " becomes active;
        // missing or unrecognised values fall back to waiting.
        return rawState?.Trim().ToUpperInvariant() switch
        {
            "IN_PROGRESS" or "ACTIVE" => "active",
            "PAUSED" => "paused",
            "ENDED" => "ended",
            _ => "waiting"
        };
    }
}
