/*
 * Maps a session state string to an open, close or no-op action for the check-in window.
 */
namespace AlvaTo.Student.UI.Checkin;

/// <summary>감독 취소/종료를 체크인 창에 전달하는 최소 결정.</summary>
public static class CheckinSessionTriggerPolicy
{
    public static CheckinWindowAction Decide(string? state)
    {
        // A null or blank state leaves the window as it is.
        if (string.IsNullOrWhiteSpace(state)) return CheckinWindowAction.None;
        var value = state.Trim();
        // States are trimmed and compared ignoring case. Only "waiting" opens the window, the
        // listed running or finished states close it, and any other state does nothing.
        if (Matches(value, "waiting")) return CheckinWindowAction.Open;
        return Matches(value, "active") || Matches(value, "started") || Matches(value, "paused")
            || Matches(value, "submitted") || Matches(value, "ended")
            || Matches(value, "cancelled") || Matches(value, "closed") || Matches(value, "forced-ended")
            ? CheckinWindowAction.Close : CheckinWindowAction.None;
    }
    private static bool Matches(string value, string expected) =>
        string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
}
