namespace AlvaTo.Service.Tests.Guards;

/// <summary>A fact that starts real child processes from /bin/sleep, so it is skipped on Windows.</summary>
public sealed class ChildProcessFactAttribute : FactAttribute
{
    public ChildProcessFactAttribute()
    {
        if (OperatingSystem.IsWindows()) Skip = "needs /bin/sleep";
    }
}
