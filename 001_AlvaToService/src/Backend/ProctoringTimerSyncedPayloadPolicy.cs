/*
 * Checks a timer-sync payload's remainingMs. When it is present and non-negative, packs it with
 * the session id, a paused flag read from paused or isPaused, and the event name as the reason.
 */
namespace AlvaTo.Service.Backend;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

internal static class ProctoringTimerSyncedPayloadPolicy
{
    public static bool TryResolve(
        string eventName,
        JsonElement payload,
        [NotNullWhen(true)] out ProctoringTimerSyncedPayloadFields? resolved)
    {
        var remainingMs = MediaServerPayloadSourcePolicy.TryGetInt64(payload, "remainingMs");
        // A missing or negative remaining time rejects the whole payload, so no other field is
        // read and the caller gets false with a null result.
        if (remainingMs is null || remainingMs < 0)
        {
            resolved = null;
            return false;
        }

        resolved = new ProctoringTimerSyncedPayloadFields(
            MediaServerPayloadSourcePolicy.TryGetString(payload, "sessionId", true),
            remainingMs.Value,
            MediaServerPayloadSourcePolicy.TryGetBoolean(payload, "paused", "isPaused"),
            eventName);
        return true;
    }
}

internal sealed record ProctoringTimerSyncedPayloadFields(
    string? SessionId,
    long RemainingMs,
    bool? Paused,
    string Reason);
