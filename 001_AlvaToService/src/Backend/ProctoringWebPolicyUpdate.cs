/*
 * Pairs a session snapshot, generation and revision with its web-block projection.
 */
namespace AlvaTo.Service.Backend;

public sealed record ProctoringWebPolicyUpdate(
    ProctoringSessionSnapshot Session,
    long Generation,
    long Revision,
    ProctoringWebBlockProjection Projection);
