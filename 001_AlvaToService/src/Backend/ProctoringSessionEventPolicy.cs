/*
 * Decides whether an incoming event should be ignored by comparing its session id against the
 * current session and the most recently ended one. Ids are trimmed first and compared
 * case-insensitively, and a blank or whitespace id counts as absent. An event without an id is
 * never flagged by any of these checks.
 */
namespace AlvaTo.Service.Backend;

internal static class ProctoringSessionEventPolicy
{
    public static string? NormalizeSessionId(string? sessionId)
    {
        var normalized = sessionId?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// With a current session, any other id is stale: event " abc " against current "ABC" is not
    /// stale, but "xyz" is. With no current session, only an id matching the last ended session is
    /// stale.
    /// </summary>
    public static bool IsStaleSessionId(
        string? eventSessionId,
        string? currentSessionId,
        string? lastEndedSessionId)
    {
        var normalizedSessionId = NormalizeSessionId(eventSessionId);
        if (normalizedSessionId is null)
        {
            return false;
        }

        var normalizedCurrentSessionId = NormalizeSessionId(currentSessionId);
        if (normalizedCurrentSessionId is not null)
        {
            return !string.Equals(normalizedCurrentSessionId, normalizedSessionId, StringComparison.OrdinalIgnoreCase);
        }

        var normalizedLastEndedSessionId = NormalizeSessionId(lastEndedSessionId);
        return string.Equals(normalizedLastEndedSessionId, normalizedSessionId, StringComparison.OrdinalIgnoreCase);
    }

    public static bool ShouldIgnoreRecentlyEndedSession(
        string? eventSessionId,
        string? lastEndedSessionId)
    {
        var normalizedSessionId = NormalizeSessionId(eventSessionId);
        return normalizedSessionId is not null &&
            string.Equals(
                NormalizeSessionId(lastEndedSessionId),
                normalizedSessionId,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ignores an event that names a session while none is current; events without an id pass.
    /// </summary>
    public static bool ShouldIgnoreMissingCurrentSession(string? eventSessionId, bool hasCurrentSession)
    {
        return !hasCurrentSession && NormalizeSessionId(eventSessionId) is not null;
    }
}
