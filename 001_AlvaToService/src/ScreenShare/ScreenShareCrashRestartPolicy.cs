namespace AlvaTo.Service.ScreenShare;

/// <summary>
/// Política pura de retry para crash do Monitor sender. Mantém semântica de tentativa após falha,
/// não "delay após restart bem-sucedido": o contador começa em 1 para o primeiro crash.
/// </summary>
internal readonly record struct ScreenShareCrashRestartSchedule(TimeSpan Delay, bool Cooldown);

internal static class ScreenShareCrashRestartPolicy
{
    public static ScreenShareCrashRestartSchedule Resolve(
        int crashCount,
        IReadOnlyList<TimeSpan> backoffSchedule,
        TimeSpan cooldown)
    {
        ArgumentNullException.ThrowIfNull(backoffSchedule);
        // An empty schedule sends every crash straight to cooldown.
        if (backoffSchedule.Count == 0)
        {
            return new ScreenShareCrashRestartSchedule(cooldown, Cooldown: true);
        }

        // Crash 1 maps to entry 0, and zero or negative counts clamp to it. With three entries,
        // crash 4 onward gets the cooldown.
        var backoffIndex = Math.Max(0, crashCount - 1);
        return backoffIndex < backoffSchedule.Count
            ? new ScreenShareCrashRestartSchedule(backoffSchedule[backoffIndex], Cooldown: false)
            : new ScreenShareCrashRestartSchedule(cooldown, Cooldown: true);
    }
}
