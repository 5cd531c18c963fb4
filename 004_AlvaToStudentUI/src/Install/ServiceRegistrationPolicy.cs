/*
 * Decides whether a registered Windows service matches what the installer expects. The image path
 * must be one quoted, fully qualified executable that resolves to the expected file, and the
 * registration check also requires the LocalSystem account. The file also holds a session rule for
 * launching the WPF UI, plus record types for desired service definitions, observed snapshots and
 * reconcile results.
 */
namespace AlvaTo.Student.UI.Install;

public static class ServiceImagePathPolicy
{
    public static bool PointsTo(string? registeredImagePath, string expectedExecutable)
    {
        if (string.IsNullOrWhiteSpace(registeredImagePath)
            || string.IsNullOrWhiteSpace(expectedExecutable))
        {
            return false;
        }

        var value = registeredImagePath.Trim();
        // Only a quoted image path is accepted, so an unquoted C:\App\svc.exe is rejected even if
        // it names the same file.
        if (!value.StartsWith('"'))
        {
            return false;
        }

        var closingQuote = value.IndexOf('"', 1);
        // A missing closing quote fails, and only whitespace may follow it. "\"C:\\App\\svc.exe\"
        // --run" is therefore rejected.
        if (closingQuote < 0 || !string.IsNullOrWhiteSpace(value[(closingQuote + 1)..]))
        {
            return false;
        }

        var executable = value[1..closingQuote];
        try
        {
            // GetFullPath normalises segments and the comparison ignores case. For example,
            // C:\App\..\App\svc.exe matches c:\app\svc.exe.
            return Path.IsPathFullyQualified(executable)
                && Path.IsPathFullyQualified(expectedExecutable)
                && string.Equals(
                    Path.GetFullPath(executable),
                    Path.GetFullPath(expectedExecutable),
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // A path that GetFullPath cannot process counts as a mismatch instead of throwing.
            return false;
        }
    }
}

public static class ServiceRegistrationPolicy
{
    /// <summary>
    /// The start name is trimmed and compared without regard to case, and a null start name fails.
    /// </summary>
    public static bool IsExpected(string? registeredImagePath, string expectedExecutable, string? startName)
        => string.Equals(startName?.Trim(), "LocalSystem", StringComparison.OrdinalIgnoreCase)
            && ServiceImagePathPolicy.PointsTo(registeredImagePath, expectedExecutable);
}

public static class InteractiveSessionPolicy
{
    /// <summary>
    /// Session 0 is the Windows services session. Any other id, including a negative one, returns
    /// true.
    /// </summary>
    public static bool ShouldLaunchWpf(int sessionId)
        => sessionId != 0;
}

public readonly record struct MachineServiceDefinition(
    string Name,
    string DesiredExecutablePath,
    string TrustedLegacyRelativePath,
    string? TrustedTransitionExecutablePath = null,
    IReadOnlyList<string>? TrustedLegacyProfileDirectories = null,
    bool StartAfterReconcile = true);

public readonly record struct MachineServiceSnapshot(
    ServiceLifecycleState State,
    int? ProcessId,
    bool IsOwnProcess,
    string? BinaryPath,
    string? StartName,
    bool IsMarkedForDelete = false,
    bool IsActuallyRunning = false,
    string? RunningExecutablePath = null)
{
    /// <summary>
    /// Represents an absent service, with no process, no binary path or start name, and every flag
    /// false.
    /// </summary>
    public static MachineServiceSnapshot Missing { get; }
        = new(ServiceLifecycleState.Missing, null, false, null, null);
}

public readonly record struct MachineServiceReconcileResult(
    MachineServiceReconcileOutcome Outcome,
    string? ServiceName = null,
    string? Message = null);
