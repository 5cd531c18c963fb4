using System.ComponentModel;
using System.Diagnostics;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Runs the removal of the legacy machine install in an elevated helper process: the interactive
/// app starts this executable with the worker verb, and the helper reports its outcome as its exit
/// code (the numeric value of LegacyMachineMigrationOutcome).
/// </summary>
internal static class LegacyMachineMigrationCoordinator
{
    public const string WorkerArgument = "--alvato-legacy-machine-migration-worker";
    private const int ErrorCancelled = 1223;
    private static readonly TimeSpan ElevatedProcessTimeout = TimeSpan.FromMinutes(4);

    /// <summary>
    /// Null when the arguments carry no legacy-migration verb, so startup goes on. The worker
    /// verb must be the only argument; with anything else beside it the request is refused.
    /// </summary>
    public static int? TryHandleCommand(IReadOnlyList<string> arguments)
    {
        switch (GetCommandKind(arguments))
        {
            case LegacyMachineMigrationCommandKind.Coordinator:
                return null;
            case LegacyMachineMigrationCommandKind.Invalid:
                InstallHookLog.Write("legacy machine worker 거부: 잘못된 인자");
                return (int)LegacyMachineMigrationOutcome.Refused;
            default:
                var result = RunWorker(new WindowsLegacyMachineMigrationRuntime());
                InstallHookLog.Write($"legacy machine worker result: {result.Outcome}: {result.Detail}");
                return (int)result.Outcome;
        }
    }

    internal static LegacyMachineMigrationCommandKind GetCommandKind(IReadOnlyList<string> arguments)
        => !arguments.Contains(WorkerArgument, StringComparer.Ordinal)
            ? LegacyMachineMigrationCommandKind.Coordinator
            : arguments.Count == 1
                ? LegacyMachineMigrationCommandKind.Worker
                : LegacyMachineMigrationCommandKind.Invalid;

    /// <summary>
    /// Starts the elevated helper and maps its exit code back to an outcome. A cancelled elevation
    /// prompt defers the removal; a helper that does not finish in time, or an exit code that is no
    /// outcome, leaves it incomplete.
    /// </summary>
    public static LegacyMachineMigrationResult RunElevated()
    {
        try
        {
            var executable = Path.Combine(AppContext.BaseDirectory, "AlvaTo.Student.UI.exe");
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = true,
                Verb = "runas",
                ArgumentList = { WorkerArgument },
            }) ?? throw new InvalidOperationException("Legacy migration helper failed to start.");
            if (!process.WaitForExit(ElevatedProcessTimeout))
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                return new(LegacyMachineMigrationOutcome.Incomplete, "elevated helper timed out");
            }

            var outcome = (LegacyMachineMigrationOutcome)process.ExitCode;
            return Enum.IsDefined(outcome)
                ? new(outcome, $"elevated helper exit code {process.ExitCode}")
                : new(LegacyMachineMigrationOutcome.Incomplete, $"elevated helper exit code {process.ExitCode}");
        }
        catch (Win32Exception error) when (error.NativeErrorCode == ErrorCancelled)
        {
            return new(LegacyMachineMigrationOutcome.Deferred, "elevation cancelled");
        }
        catch (Exception error)
        {
            return new(LegacyMachineMigrationOutcome.Incomplete, error.GetType().Name + ": " + error.Message);
        }
    }

    /// <summary>
    /// The helper's removal: under the ready-installation lease, probe, validate, record the
    /// receipt, stop the legacy app, remove its known artifacts, and complete only when nothing is
    /// left. A busy lease defers; untrusted or unrecognized metadata refuses; a failure once
    /// removal has begun leaves it incomplete for the next elevated attempt.
    /// </summary>
    internal static LegacyMachineMigrationResult RunWorker(ILegacyMachineMigrationRuntime runtime)
    {
        if (!runtime.IsAdministrator)
        {
            return new(LegacyMachineMigrationOutcome.Refused, "administrator token required");
        }

        IDisposable lease;
        try
        {
            lease = runtime.AcquireReadyInstallationLease();
        }
        catch (Exception error)
        {
            return new(LegacyMachineMigrationOutcome.Deferred, "installation not ready: " + error.GetType().Name);
        }

        using (lease)
        {
            LegacyMachineProbe probe;
            try
            {
                probe = runtime.Probe();
                if (probe.State == LegacyMachineProbeState.Absent)
                {
                    return new(LegacyMachineMigrationOutcome.AlreadyAbsent, "no legacy installation");
                }

                if (probe.State != LegacyMachineProbeState.Supported || probe.Install is null)
                {
                    return new(LegacyMachineMigrationOutcome.Refused, "legacy installation is not recognized");
                }

                runtime.ValidateForRemoval(probe.Install, probe.IsRecovery);
            }
            catch (Exception error) when (error is InvalidDataException or UnauthorizedAccessException)
            {
                return new(LegacyMachineMigrationOutcome.Refused, error.Message);
            }

            try
            {
                runtime.BeginOrResume(probe.Install);
                runtime.StopOwnedProcesses(probe.Install);
                runtime.RemoveKnownArtifacts(probe.Install);
                if (!runtime.IsRemovalComplete(probe.Install))
                {
                    return new(LegacyMachineMigrationOutcome.Incomplete, "artifacts or pending file operations remain");
                }

                runtime.Complete(probe.Install);
                return new(LegacyMachineMigrationOutcome.Removed, probe.Install.InstallDirectory);
            }
            catch (Exception error)
            {
                return new(LegacyMachineMigrationOutcome.Incomplete, error.GetType().Name + ": " + error.Message);
            }
        }
    }
}
