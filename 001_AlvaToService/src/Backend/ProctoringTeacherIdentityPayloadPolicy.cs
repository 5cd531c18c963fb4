/*
 * Resolves the teacher identity by trying teacherId, then teacherClientId, then fromClientId,
 * taking the first non-null value untrimmed; returns null if none is found.
 */
using System.Text.Json;

namespace AlvaTo.Service.Backend;

internal static class ProctoringTeacherIdentityPayloadPolicy
{
    public static string? Resolve(JsonElement payload)
    {
        return MediaServerPayloadSourcePolicy.TryGetString(payload, "teacherId", trim: false)
            ?? MediaServerPayloadSourcePolicy.TryGetString(payload, "teacherClientId", trim: false)
            ?? MediaServerPayloadSourcePolicy.TryGetString(payload, "fromClientId", trim: false);
    }
}
