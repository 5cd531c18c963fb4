namespace AlvaTo.Service.ScreenShare;

/// <summary>
/// Pure check-in share-authority policy.
/// </summary>
internal static class CheckinScreenShareAuthorityPolicy
{
    /// <summary>
    /// Returns null when sharing may start, otherwise the first failing reason code. Checks run in
    /// a fixed order, so a disabled feature reports "disabled" even when the session also
    /// mismatches.
    /// </summary>
    public static string? RejectionReason(
        string? requestedSessionId,
        AlvaTo.Service.Backend.ProctoringSessionSnapshot? session,
        string? authenticatedPeerId,
        bool consentConfirmed,
        bool enabled,
        bool policyAllowsWaiting)
    {
        if (!enabled) return "disabled";
        if (session is null || string.IsNullOrWhiteSpace(requestedSessionId) ||
            !string.Equals(requestedSessionId, session.SessionId, StringComparison.Ordinal))
            return "session_mismatch";
        if (!string.Equals(session.State, "waiting", StringComparison.OrdinalIgnoreCase)) return "not_waiting";
        // An empty client id or peer id counts as a mismatch, never as a match.
        if (string.IsNullOrWhiteSpace(session.ClientId) || string.IsNullOrWhiteSpace(authenticatedPeerId) ||
            !string.Equals(session.ClientId, authenticatedPeerId, StringComparison.Ordinal))
            return "identity_mismatch";
        if (!consentConfirmed) return "consent_required";
        if (!policyAllowsWaiting) return "policy_not_waiting";
        return null;
    }
}
