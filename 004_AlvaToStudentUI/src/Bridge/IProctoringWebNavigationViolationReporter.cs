/*
 * Reports a blocked proctoring navigation asynchronously, passing its target, the decision and a
 * cancellation token.
 */
namespace AlvaTo.Student.UI.Bridge;

internal interface IProctoringWebNavigationViolationReporter
{
    Task ReportBlockedNavigationAsync(
        Uri target,
        ProctoringNavigationDecision decision,
        CancellationToken ct
    );
}
