namespace AlvaTo.Student.UI.Bootstrap;

/// <summary>
/// Smoke run of the student page: when ALVATO_UI_NAVIGATION_SMOKE_LOG names a file, each status
/// line is appended to it, and ALVATO_UI_NAVIGATION_SMOKE_EXIT=1 ends the app after the first
/// successful navigation.
/// </summary>
public sealed class StudentNavigationSmokeProbe
{
    public const string LogPathEnvVar = "ALVATO_UI_NAVIGATION_SMOKE_LOG";
    public const string ExitEnvVar = "ALVATO_UI_NAVIGATION_SMOKE_EXIT";

    private readonly object _gate = new();
    private readonly string _logPath;

    private StudentNavigationSmokeProbe(string logPath, bool exitOnNavigationComplete)
    {
        _logPath = logPath;
        ExitOnNavigationComplete = exitOnNavigationComplete;
    }

    /// <summary>True when the app should exit once a navigation succeeds.</summary>
    public bool ExitOnNavigationComplete { get; }

    /// <summary>The probe, or null when no log path is set.</summary>
    public static StudentNavigationSmokeProbe? FromEnvironment()
    {
        var logPath = Environment.GetEnvironmentVariable(LogPathEnvVar);
        if (string.IsNullOrWhiteSpace(logPath)) return null;
        return new StudentNavigationSmokeProbe(logPath, Environment.GetEnvironmentVariable(ExitEnvVar) == "1");
    }

    /// <summary>Appends one timestamped line; a write failure is ignored so the app keeps running.</summary>
    public void RecordStatus(string status)
    {
        try
        {
            lock (_gate)
            {
                var directory = Path.GetDirectoryName(_logPath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.AppendAllText(_logPath, $"{DateTimeOffset.UtcNow:O} {status}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
