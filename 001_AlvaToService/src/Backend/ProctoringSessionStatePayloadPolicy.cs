/*
 * Builds state fields by reading sessionId from the payload; state and reason pass through from
 * the caller unchanged.
 */
using System.Text.Json;

namespace AlvaTo.Service.Backend;

internal static class ProctoringSessionStatePayloadPolicy
{
    public static ProctoringSessionStatePayloadFields Resolve(JsonElement payload, string state, string reason)
    {
        return new ProctoringSessionStatePayloadFields(
            SessionId: MediaServerPayloadSourcePolicy.TryGetString(payload, "sessionId"),
            State: state,
            Reason: reason);
    }
}
