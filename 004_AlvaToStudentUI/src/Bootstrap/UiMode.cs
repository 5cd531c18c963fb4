/*
 * Names the three Student UI behaviour modes. It also holds the method strings that announce mode
 * changes, policy updates, proctoring web control changes and proctoring session state changes.
 */
namespace AlvaTo.Student.UI.Bootstrap;

/// <summary>
/// Only the three Student UI behaviour modes.
/// </summary>
public enum UiMode
{
    Idle,
    FocusTime,
    Proctoring,
}

internal static class PolicyChangeMethods
{
    public const string ModeChanged = "mode.changed";
    public const string PolicyUpdated = "policy.updated";
    public const string ProctoringWebControlChanged =
        "proctoring.web-control.changed";
    public const string ProctoringSessionStateChanged =
        "proctoring.session-state.changed";
}
