/*
 * Holds a resolved teacher message, in which only SessionId may be null.
 */
namespace AlvaTo.Service.Backend;

internal sealed record ProctoringTeacherMessagePayload(
    string? SessionId,
    string MessageId,
    string PresetId,
    string PresetText,
    string SentAt);
