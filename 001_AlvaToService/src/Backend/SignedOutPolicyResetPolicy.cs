using AlvaTo.Service.Policy;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Decides whether signing out of the LMS returns the policy to Idle.
/// </summary>
internal static class SignedOutPolicyResetPolicy
{
    /// <summary>
    /// Only a FocusTime policy left behind by a signed-out user is reset. A token still present
    /// keeps it, Idle needs nothing, and Proctoring ends only through its own terminal path.
    /// </summary>
    public static bool ShouldResetToIdle(PolicyMode mode, bool hasToken)
        => !hasToken && mode == PolicyMode.FocusTime;
}
