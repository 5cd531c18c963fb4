/*
 * Decides what happens when an auto-end safety delay elapses: the end is applied only while the
 * mode is still Proctoring and the scheduled session id is not stale.
 */
using AlvaTo.Service.Policy;

namespace AlvaTo.Service.Backend;

internal static class ProctoringAutoEndSafetyElapsedPolicy
{
    public static ProctoringAutoEndSafetyElapsedDecision Resolve(
        string? scheduledSessionId,
        PolicyMode currentMode,
        string? currentSessionId,
        string? lastEndedSessionId)
    {
        // Checked first, so outside Proctoring the result is SkipNotProctoring even for a stale
        // id.
        if (currentMode != PolicyMode.Proctoring)
            return ProctoringAutoEndSafetyElapsedDecision.SkipNotProctoring;

        if (ProctoringSessionEventPolicy.IsStaleSessionId(
            scheduledSessionId,
            currentSessionId,
            lastEndedSessionId))
            return ProctoringAutoEndSafetyElapsedDecision.SkipStaleSession;

        return ProctoringAutoEndSafetyElapsedDecision.ApplyEnd;
    }
}
