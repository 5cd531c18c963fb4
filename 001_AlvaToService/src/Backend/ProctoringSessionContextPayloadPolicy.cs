/*
 * Maps a session-context JSON payload into ProctoringSessionContextUpdate, in the same order as
 * the parameters of ProctoringSessionContext.Update. The teacher id comes from
 * ProctoringTeacherIdentityPayloadPolicy, and state and reason come from the caller.
 */
using System.Text.Json;

namespace AlvaTo.Service.Backend;

internal static class ProctoringSessionContextPayloadPolicy
{
    public static ProctoringSessionContextUpdate Resolve(
        JsonElement payload,
        string? state,
        string? reason) => new(
            MediaServerPayloadSourcePolicy.TryGetString(payload, "sessionId"),
            MediaServerPayloadSourcePolicy.TryGetString(payload, "clientId"),
            MediaServerPayloadSourcePolicy.TryGetString(payload, "groupId"),
            MediaServerPayloadSourcePolicy.TryGetString(payload, "studentId"),
            ProctoringTeacherIdentityPayloadPolicy.Resolve(payload),
            state,
            reason);
}
