/*
 * Holds the fields of a student-submitted event, including an optional UnlockTeacherId.
 */
namespace AlvaTo.Service.Backend;

internal sealed record ProctoringStudentSubmittedPayloadFields(
    string? SessionId,
    string State,
    string Reason,
    string? UnlockTeacherId);
