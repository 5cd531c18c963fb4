/*
 * Carries optional session, client, group, student and teacher identifiers alongside a state and
 * reason.
 */
namespace AlvaTo.Service.Backend;

internal sealed record ProctoringSessionContextUpdate(
    string? SessionId,
    string? ClientId,
    string? GroupId,
    string? StudentId,
    string? TeacherId,
    string? State,
    string? Reason);
