/*
 * Resolves a student-submitted payload into fields whose state is always "submitted".
 * UnlockTeacherId is read from teacherId, falling back to teacherClientId, both untrimmed.
 * sessionId uses the reader's default options.
 */
using System.Text.Json;

namespace AlvaTo.Service.Backend;

internal static class ProctoringStudentSubmittedPayloadPolicy
{
    private const string SubmittedState = "submitted";

    public static ProctoringStudentSubmittedPayloadFields Resolve(JsonElement payload, string reason)
    {
        return new ProctoringStudentSubmittedPayloadFields(
            SessionId: MediaServerPayloadSourcePolicy.TryGetString(payload, "sessionId"),
            State: SubmittedState,
            Reason: reason,
            UnlockTeacherId: MediaServerPayloadSourcePolicy.TryGetString(payload, "teacherId", trim: false)
                ?? MediaServerPayloadSourcePolicy.TryGetString(payload, "teacherClientId", trim: false));
    }
}
