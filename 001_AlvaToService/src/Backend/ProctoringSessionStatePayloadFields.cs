/*
 * Holds the optional session id, state and reason for a session-state event.
 */
namespace AlvaTo.Service.Backend;

internal sealed record ProctoringSessionStatePayloadFields(
    string? SessionId,
    string State,
    string Reason);
