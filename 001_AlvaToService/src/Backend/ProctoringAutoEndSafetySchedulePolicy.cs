/*
 * Turns a timer-changed payload into a delayed auto-end safety check, or null when no check is
 * needed.
 */
namespace AlvaTo.Service.Backend;

internal static class ProctoringAutoEndSafetySchedulePolicy
{
    private const string AutoEndCountdownKind = "auto-end-countdown";

    public static ProctoringAutoEndSafetySchedule? Resolve(
        ProctoringTimerChangedPayloadFields timer,
        TimeSpan gracePeriod)
    {
        // The kind must match exactly, including case; other timers schedule nothing.
        if (!string.Equals(timer.Kind, AutoEndCountdownKind, StringComparison.Ordinal))
            return null;

        if (timer.Value <= 0)
            return null;

        // Example: a value of 90 with a 30 second grace period gives a 120 second delay.
        return new ProctoringAutoEndSafetySchedule(
            TimeSpan.FromSeconds(timer.Value) + gracePeriod,
            timer.SessionId);
    }
}

internal sealed record ProctoringAutoEndSafetySchedule(
    TimeSpan Delay,
    string? SessionId);
