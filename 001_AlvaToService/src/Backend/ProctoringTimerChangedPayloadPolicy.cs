/*
 * Builds timer-change fields only when ProctoringTimerCuePolicy resolves a cue from the event name
 * and payload. The cue supplies Kind and Value, sessionId comes from the payload, and the event
 * name itself becomes the Reason.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace AlvaTo.Service.Backend;

internal static class ProctoringTimerChangedPayloadPolicy
{
    public static bool TryResolve(
        string? eventName,
        JsonElement payload,
        [NotNullWhen(true)] out ProctoringTimerChangedPayloadFields? resolved)
    {
        var cue = ProctoringTimerCuePolicy.Resolve(eventName, payload);
        // Without a cue the method returns false with resolved null, and sessionId is never read.
        if (cue is null)
        {
            resolved = null;
            return false;
        }

        resolved = new ProctoringTimerChangedPayloadFields(
            SessionId: MediaServerPayloadSourcePolicy.TryGetString(payload, "sessionId"),
            Kind: cue.Value.Kind,
            Value: cue.Value.Value,
            Reason: eventName);
        return true;
    }
}
