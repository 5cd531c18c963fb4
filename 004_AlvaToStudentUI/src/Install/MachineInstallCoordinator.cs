/*
 * Runs the machine-wide install, uninstall and service configuration steps, and supplies checks
 * that support them. One helper decides whether Windows has file operations queued for the next
 * boot that fall inside an install root, trying the root's short-name spellings too. Another
 * compares SDDL security descriptors while ignoring the DACL auto-inherited flag. The commit
 * executor takes two leases within one time budget and then runs the commit. The coordinator maps
 * command-line arguments to privileged actions. It runs uninstall steps in time-boxed child worker
 * processes, and configures services only after the install tree's layout and ACLs pass
 * validation, elevating through a runas relaunch when the caller is not an administrator.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Answers one question: is any rename or delete queued in the Session Manager registry values
/// aimed at the given root or one of its aliases. HasPending reads the values, TouchesRoot does the
/// matching, and CaptureRootAliases builds the root spellings to match against.
/// </summary>
internal static class LegacyPendingFileOperations
{
    /// <summary>
    /// On success GetShortPathName returns the number of characters written, without the
    /// terminator. If the buffer is too small it returns the size it needs, and on failure it
    /// returns 0 and sets the last error.
    /// </summary>
    [DllImport("kernel32.dll",
        CharSet = CharSet.Unicode, EntryPoint = "GetShortPathName", SetLastError = true)]
    private static extern uint GetShortPathName(
        string path, [Out] char[] shortPath, uint length);

    /// <summary>
    /// Both values are read in this order, and HasPending stops at the first one that touches the
    /// root.
    /// </summary>
    private static readonly string[] ValueNames =
    [
        "PendingFileRenameOperations",
        "PendingFileRenameOperations2",
    ];

    /// <summary>
    /// Reads the 64-bit registry view whatever the process bitness. A missing Session Manager key
    /// or a value that is not REG_MULTI_SZ throws instead of returning false, so an unreadable
    /// state is never reported as nothing pending. Values that are absent are skipped.
    /// </summary>
    public static bool HasPending(IReadOnlyList<string> rootAliases)
    {
        using var hklm = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        using var session = hklm.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Session Manager",
            writable: false)
            ?? throw new IOException("Session Manager registry is unavailable.");
        foreach (string valueName in ValueNames)
        {
            // Checks the name first because GetValueKind throws for a value that does not exist.
            if (!session.GetValueNames().Contains(
                    valueName, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            // DoNotExpandEnvironmentNames keeps each entry exactly as stored, so the path parsing
            // below sees the raw text.
            if (session.GetValueKind(valueName) !=
                    RegistryValueKind.MultiString
                || session.GetValue(
                        valueName,
                        defaultValue: null,
                        RegistryValueOptions.DoNotExpandEnvironmentNames)
                    is not string[] pending)
            {
                throw new IOException(
                    "Pending file operations have an unrecognized type.");
            }
            if (TouchesRoot(pending, rootAliases))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks every entry, both source and target slots, and fails closed. Any entry that cannot be
    /// read as a plain drive-letter absolute path counts as touching the root, and so does any
    /// alias that cannot be normalized. Empty entries are skipped.
    /// </summary>
    internal static bool TouchesRoot(
        IEnumerable<string> entries,
        IReadOnlyList<string> rootAliases)
    {
        foreach (string raw in entries)
        {
            if (string.IsNullOrEmpty(raw))
            {
                continue;
            }
            // All leading '!' characters are removed before the path is parsed.
            string path = raw.TrimStart('!');
            // Drops the four-character NT or device prefix, so "\??\C:\App\a.dll" becomes
            // "C:\App\a.dll".
            if (path.StartsWith(@"\??\", StringComparison.Ordinal)
                || path.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                path = path[4..];
            }
            // Only the "X:\..." form passes. After prefix removal a UNC entry such as
            // "\??\UNC\server\share" leaves "UNC\server\share", which fails here and returns true.
            if (path.Length < 3
                || !char.IsAsciiLetter(path[0])
                || path[1] != ':'
                || path[2] != '\\'
                || !Path.IsPathFullyQualified(path))
            {
                return true;
            }
            try
            {
                // Normalizing collapses "." and ".." segments and trims trailing separators, so
                // "C:\App\sub\..\" and "C:\App" compare as the same path.
                path = Path.GetFullPath(path).TrimEnd(
                    Path.DirectorySeparatorChar);
            }
            catch (Exception error) when (
                error is ArgumentException
                    or NotSupportedException
                    or PathTooLongException)
            {
                return true;
            }
            // Each alias is normalized the same way as the entry on every pass. A relative alias,
            // or one that fails to normalize, makes the whole check return true.
            foreach (string alias in rootAliases)
            {
                string root;
                try
                {
                    if (!Path.IsPathFullyQualified(alias))
                    {
                        return true;
                    }
                    root = Path.GetFullPath(alias).TrimEnd(
                        Path.DirectorySeparatorChar);
                }
                catch (Exception error) when (
                    error is ArgumentException
                        or NotSupportedException
                        or PathTooLongException)
                {
                    return true;
                }
                // Requiring the separator after the root keeps "C:\AppX\f" from matching root
                // "C:\App". The comparison ignores case, as Windows paths do.
                if (string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(
                        root + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Builds up to four spellings of the root: as given, short parent with long leaf, fully short,
    /// and long parent with short leaf. For example, if "C:\Program Files" shortens to
    /// "C:\PROGRA~1", root "C:\Program Files\App" also yields "C:\PROGRA~1\App". A lookup that
    /// fails adds nothing. Duplicates collapse without regard to case, and a root with no parent,
    /// such as a bare drive, throws.
    /// </summary>
    public static IReadOnlyList<string> CaptureRootAliases(string root)
    {
        HashSet<string> aliases = new(StringComparer.OrdinalIgnoreCase) { root };
        string parent = Path.GetDirectoryName(root)
            ?? throw new ArgumentException("Root has no parent.", nameof(root));
        string? shortParent = GetShortPath(parent);
        if (shortParent is not null)
        {
            aliases.Add(Path.Combine(shortParent, Path.GetFileName(root)));
        }
        string? shortRoot = GetShortPath(root);
        if (shortRoot is not null)
        {
            aliases.Add(shortRoot);
            aliases.Add(Path.Combine(parent, Path.GetFileName(shortRoot)));
        }
        return aliases.ToArray();
    }

    /// <summary>
    /// Returns null when the call reports 0 or a length not below the 32768-character buffer. The
    /// trailing separator is trimmed to match the trimmed form TouchesRoot compares against.
    /// </summary>
    private static string? GetShortPath(string path)
    {
        var buffer = new char[32768];
        uint length = GetShortPathName(
            path, buffer, (uint)buffer.Length);
        return length is > 0 and < 32768
            ? new string(buffer, 0, (int)length).TrimEnd(
                Path.DirectorySeparatorChar)
            : null;
    }
}

/// <summary>
/// DACL 자동 상속 플래그만 다른 보안 설명자를 같은 것으로 비교함.
/// </summary>
public static class MachineHostsSecurityDescriptorComparer
{
    /// <summary>
    /// Two nulls are equal and a single null is not. Blank text, or SDDL that fails to parse with
    /// ArgumentException, compares as not equivalent instead of throwing.
    /// </summary>
    public static bool AreEquivalent(string? expected, string? actual)
    {
        if (expected is null || actual is null)
        {
            return expected is null && actual is null;
        }
        if (string.IsNullOrWhiteSpace(expected) || string.IsNullOrWhiteSpace(actual))
        {
            return false;
        }
        try
        {
            // Comparing binary forms makes SDDL texts that parse to the same descriptor equal, for
            // example an alias versus the full SID string. ACE order still matters.
            return GetComparisonBytes(expected).AsSpan()
                .SequenceEqual(GetComparisonBytes(actual));
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static byte[] GetComparisonBytes(string sddl)
    {
        var descriptor = new RawSecurityDescriptor(sddl);
        // Clears only the DACL auto-inherited control bit and keeps every other flag, so
        // descriptors that differ only in that bit produce identical bytes.
        descriptor.SetFlags(descriptor.ControlFlags &
            ~ControlFlags.DiscretionaryAclAutoInherited);
        var binary = new byte[descriptor.BinaryLength];
        descriptor.GetBinaryForm(binary, 0);
        return binary;
    }
}

/// <summary>
/// Velopack과 machine-change 잠금을 같은 budget 안에서 잡은 뒤 설치 commit을 실행함.
/// </summary>
public sealed class MachineInstallCommitExecutor
{
    /// <summary>
    /// Each acquire delegate returns a handle that holds its lease until disposed.
    /// </summary>
    private readonly Func<IDisposable> _acquireMachineChange;
    private readonly Func<IDisposable> _acquireVelopackUpdate;
    private readonly Action _commitInstallation;
    /// <summary>
    /// Clock used to measure the lease budget; defaults to the system clock.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly Action<TimeSpan> _wait;

    /// <summary>
    /// The wait delegate defaults to Thread.Sleep and is handed to lease acquisition as its pause
    /// step.
    /// </summary>
    public MachineInstallCommitExecutor(
        Func<IDisposable> acquireMachineChange,
        Func<IDisposable> acquireVelopackUpdate,
        Action commitInstallation,
        TimeProvider? timeProvider = null,
        Action<TimeSpan>? wait = null)
    {
        ArgumentNullException.ThrowIfNull(acquireMachineChange);
        ArgumentNullException.ThrowIfNull(acquireVelopackUpdate);
        ArgumentNullException.ThrowIfNull(commitInstallation);
        _acquireMachineChange = acquireMachineChange;
        _acquireVelopackUpdate = acquireVelopackUpdate;
        _commitInstallation = commitInstallation;
        _time = timeProvider ?? TimeProvider.System;
        _wait = wait ?? Thread.Sleep;
    }

    /// <summary>
    /// Measures one budget from the first timestamp across both lease acquisition and the final
    /// check before commit.
    /// </summary>
    public void Execute(TimeSpan leaseBudget)
    {
        long startedAt = _time.GetTimestamp();
        // The remaining-budget lambda is evaluated at each call, so it shrinks while acquisition
        // runs and can go negative once the budget is spent.
        MachineRollbackLeases leases = InstallerHooks.AcquireRollbackLeases(
            _acquireMachineChange,
            _acquireVelopackUpdate,
            () => leaseBudget - _time.GetElapsedTime(startedAt),
            _wait,
            InstallerHooks.IsTransientLeaseContention);
        // Nested usings release the Velopack lease first and the machine-change lease last, on
        // both success and exception.
        using (leases.MachineChange)
        using (leases.VelopackUpdate)
        {
            // The budget is checked again after acquisition. With a 10-second budget and 10.2
            // seconds spent acquiring, this throws and the commit never runs, although the leases
            // are still released.
            if (_time.GetElapsedTime(startedAt) >= leaseBudget)
            {
                throw new TimeoutException(
                    "Machine install commit lease budget is exhausted.");
            }
            _commitInstallation();
        }
    }
}

/// <summary>
/// machine 설치/제거 명령을 관리자 권한으로 처리하고 서비스 구성을 budget 안에서 수행함.
/// </summary>
internal static class MachineInstallCoordinator
{
    /// <summary>
    /// Budget for the install-hook configure path.
    /// </summary>
    private static readonly TimeSpan InstallHookTimeout = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Shared by the configure command, the inline configure in EnsureConfigured, and the wait on
    /// the elevated child process.
    /// </summary>
    private static readonly TimeSpan ElevatedProcessTimeout = TimeSpan.FromMinutes(4);
    private static readonly TimeSpan RollbackCommandTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan UninstallRollbackCommandTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Whole-life limit for one uninstall worker. The 5-second reserve below is kept back for
    /// termination, which leaves about 30 seconds of work time.
    /// </summary>
    private static readonly TimeSpan UninstallWorkerAbsoluteTimeout = TimeSpan.FromSeconds(35);
    private static readonly TimeSpan UninstallWorkerTerminationReserve = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Refuses a non-administrator token, then forces service registration and asks for a rollback
    /// journal. A false result from the budgeted configure becomes an exception so the hook reports
    /// failure.
    /// </summary>
    public static void ConfigureInlineFromInstallHook()
    {
        if (!IsAdministrator())
        {
            InstallHookLog.Write("install machine configure 거부: 관리자 토큰이 아님");
            throw new UnauthorizedAccessException(
                "Machine installation hook requires an elevated LocalSystem/admin token.");
        }
        if (!ConfigureWithinBudget(InstallHookTimeout, forceRegistration: true, captureRollbackJournal: true))
        {
            throw new InvalidOperationException(
                "Machine service configuration did not complete in the install hook budget.");
        }
    }

    /// <summary>
    /// Returns null when the arguments name no machine command; otherwise it returns a process exit
    /// code. A non-administrator is logged and still passed on, so the dispatcher returns 5. Every
    /// exception is logged and becomes 1, and an unconfirmed worker termination gets its own log
    /// line.
    /// </summary>
    public static int? TryHandleCommand(IReadOnlyList<string> arguments)
    {
        MachineInstallCommandKind? command = MachineInstallCommandPolicy.TryGetCommand(arguments);
        if (command is null)
        {
            return null;
        }
        try
        {
            bool isAdministrator = IsAdministrator();
            if (!isAdministrator)
            {
                InstallHookLog.Write($"machine {command} 거부: 관리자 토큰이 아님");
            }
            // Uninstall slots are crossed on purpose: the plain prepare, apply and rollback
            // commands spawn a worker process, and the matching worker commands run the
            // InstallerHooks step inside that process.
            return ExecutePrivilegedCommand(
                command.Value,
                isAdministrator,
                () => ConfigureWithinBudget(ElevatedProcessTimeout),
                () => InstallerHooks.RollbackServiceInstallation(RollbackCommandTimeout),
                InstallerHooks.CommitServiceInstallation,
                RunUninstallPrepareWorker,
                InstallerHooks.PrepareServiceUninstall,
                RunUninstallApplyWorker,
                InstallerHooks.ApplyServiceUninstallWorker,
                RunUninstallRollbackWorker,
                () => InstallerHooks.RollbackServiceUninstall(
                    UninstallRollbackCommandTimeout),
                InstallerHooks.CommitServiceUninstall);
        }
        catch (UninstallWorkerTerminationUnconfirmedException error)
        {
            InstallHookLog.Write(
                $"machine {command} process-tree 종료 확인 실패 — {error.Message}");
            return 1;
        }
        catch (Exception error)
        {
            InstallHookLog.Write(
                $"machine {command} 실패 — {error.GetType().Name}: {error.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Overload with no-op uninstall actions, so every uninstall command returns 0 without doing
    /// anything.
    /// </summary>
    internal static int ExecutePrivilegedCommand(
        MachineInstallCommandKind command,
        bool isAdministrator,
        Func<bool> configure,
        Action rollback,
        Action commit)
        => ExecutePrivilegedCommand(command, isAdministrator, configure, rollback,
            commit, static () => { }, static () => { }, static () => { },
            static () => { }, static () => { }, static () => { },
            static () => { });

    /// <summary>
    /// Every delegate is checked for null before dispatch, even the ones the chosen command will
    /// not call. Configure maps true to 0 and false to 1. Other commands return 0 unless their
    /// action throws, and that exception reaches the caller. An undefined enum value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal static int ExecutePrivilegedCommand(
        MachineInstallCommandKind command,
        bool isAdministrator,
        Func<bool> configure,
        Action rollback,
        Action commit,
        Action uninstallPrepare,
        Action uninstallPrepareWorker,
        Action uninstallApply,
        Action uninstallApplyWorker,
        Action uninstallRollback,
        Action uninstallRollbackWorker,
        Action uninstallCommit)
    {
        ArgumentNullException.ThrowIfNull(configure);
        ArgumentNullException.ThrowIfNull(rollback);
        ArgumentNullException.ThrowIfNull(commit);
        ArgumentNullException.ThrowIfNull(uninstallPrepare);
        ArgumentNullException.ThrowIfNull(uninstallPrepareWorker);
        ArgumentNullException.ThrowIfNull(uninstallApply);
        ArgumentNullException.ThrowIfNull(uninstallApplyWorker);
        ArgumentNullException.ThrowIfNull(uninstallRollback);
        ArgumentNullException.ThrowIfNull(uninstallRollbackWorker);
        ArgumentNullException.ThrowIfNull(uninstallCommit);
        if (!isAdministrator)
        {
            // 권한 거부는 일반 실패(1)가 아닌 access denied 코드로 반환함.
            return 5;
        }

        switch (command)
        {
            case MachineInstallCommandKind.Configure:
                return configure() ? 0 : 1;
            case MachineInstallCommandKind.Rollback:
                rollback();
                return 0;
            case MachineInstallCommandKind.Commit:
                commit();
                return 0;
            case MachineInstallCommandKind.UninstallPrepare:
                uninstallPrepare();
                return 0;
            case MachineInstallCommandKind.UninstallPrepareWorker:
                uninstallPrepareWorker();
                return 0;
            case MachineInstallCommandKind.UninstallApply:
                uninstallApply();
                return 0;
            case MachineInstallCommandKind.UninstallApplyWorker:
                uninstallApplyWorker();
                return 0;
            case MachineInstallCommandKind.UninstallRollback:
                uninstallRollback();
                return 0;
            case MachineInstallCommandKind.UninstallRollbackWorker:
                uninstallRollbackWorker();
                return 0;
            case MachineInstallCommandKind.UninstallCommit:
                uninstallCommit();
                return 0;
            default:
                throw new ArgumentOutOfRangeException(nameof(command));
        }
    }

    /// <summary>
    /// All three worker runners share the same runner and the same absolute and reserve budgets;
    /// only the start delegate differs.
    /// </summary>
    internal static void RunUninstallApplyWorker()
        => RunUninstallApplyWorker(StartUninstallApplyWorker,
            UninstallWorkerAbsoluteTimeout, UninstallWorkerTerminationReserve);

    internal static void RunUninstallPrepareWorker()
        => RunUninstallApplyWorker(StartUninstallPrepareWorker,
            UninstallWorkerAbsoluteTimeout, UninstallWorkerTerminationReserve);

    internal static void RunUninstallRollbackWorker()
        => RunUninstallApplyWorker(StartUninstallRollbackWorker,
            UninstallWorkerAbsoluteTimeout, UninstallWorkerTerminationReserve);

    /// <summary>
    /// Requires both spans to be positive and the reserve to be smaller than the budget. It returns
    /// only when the worker tree exits with code 0. Every other outcome throws: a nonzero exit
    /// code, a timeout with confirmed termination, or a termination that could not be confirmed.
    /// </summary>
    internal static void RunUninstallApplyWorker(
        Func<IUninstallApplyWorkerProcess> startWorker,
        TimeSpan absoluteBudget,
        TimeSpan terminationReserve)
    {
        ArgumentNullException.ThrowIfNull(startWorker);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(
            absoluteBudget, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(
            terminationReserve, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(
            terminationReserve, absoluteBudget);

        // The stopwatch starts before the worker is launched, so startup time counts against the
        // absolute budget.
        var stopwatch = Stopwatch.StartNew();
        using IUninstallApplyWorkerProcess worker = startWorker();
        // With a 35-second budget, a 5-second reserve and 1 second of startup, the work budget is
        // 34 - 5 = 29 seconds.
        TimeSpan workBudget = Remaining(absoluteBudget, stopwatch) - terminationReserve;
        Exception? waitError = null;
        bool exited = false;
        // If startup used up the work budget, there is no wait and the runner goes straight to
        // termination.
        if (workBudget > TimeSpan.Zero)
        {
            try
            {
                // A failure while waiting is held instead of thrown so that termination still
                // runs.
                exited = worker.WaitForProcessTreeExit(workBudget);
            }
            catch (Exception error)
            {
                waitError = error;
            }
        }
        if (exited)
        {
            // ExitCode is read only after the exit has been confirmed.
            if (worker.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $"Machine uninstall worker failed with exit code {worker.ExitCode}.");
            }
            return;
        }
        Exception? terminateError = null;
        try
        {
            worker.TerminateProcessTree();
        }
        catch (Exception error)
        {
            // Terminate and wait errors are merged, so neither one is lost.
            terminateError = CombineFailures(waitError, error);
        }
        // When termination itself succeeded, the earlier wait error is carried forward.
        terminateError ??= waitError;
        // Whatever is left of the absolute budget goes to confirming termination, normally at
        // least the reserve, 6 seconds in the earlier example.
        TimeSpan terminationBudget = Remaining(absoluteBudget, stopwatch);
        bool terminated = false;
        if (terminationBudget > TimeSpan.Zero)
        {
            try
            {
                terminated = worker.WaitForProcessTreeExit(terminationBudget);
            }
            catch (Exception error)
            {
                terminateError = CombineFailures(terminateError, error);
            }
        }
        // Without confirmed exit the worker tree may still be running. This distinct exception
        // lets TryHandleCommand log it separately.
        if (!terminated)
        {
            throw new UninstallWorkerTerminationUnconfirmedException(terminateError);
        }
        // Even a confirmed termination counts as failure. Earlier wait or terminate errors become
        // the inner exception.
        throw new TimeoutException(
            "Machine uninstall worker process tree timed out and was terminated before rollback.",
            terminateError);
    }

    /// <summary>
    /// Repeated calls can nest AggregateExceptions inside one another.
    /// </summary>
    private static Exception? CombineFailures(Exception? first, Exception second)
        => first is null
            ? second
            : new AggregateException(first, second);

    /// <summary>
    /// The three start-info builders differ only in the worker switch they pass.
    /// </summary>
    internal static ProcessStartInfo CreateUninstallApplyWorkerStartInfo(
        string installDirectory)
        => CreateUninstallWorkerStartInfo(
            installDirectory,
            "--alvato-msi-uninstall-apply-worker");

    internal static ProcessStartInfo CreateUninstallPrepareWorkerStartInfo(
        string installDirectory)
        => CreateUninstallWorkerStartInfo(
            installDirectory,
            "--alvato-msi-uninstall-prepare-worker");

    internal static ProcessStartInfo CreateUninstallRollbackWorkerStartInfo(
        string installDirectory)
        => CreateUninstallWorkerStartInfo(
            installDirectory,
            "--alvato-msi-uninstall-rollback-worker");

    /// <summary>
    /// Throws on a null or blank directory. The path is normalized and trailing separators of
    /// either kind are trimmed before the executable path is joined. The single switch goes through
    /// ArgumentList, so no quoting is needed, and the child runs without a shell or a window.
    /// </summary>
    private static ProcessStartInfo CreateUninstallWorkerStartInfo(
        string installDirectory,
        string workerArgument)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        string directory = Path.GetFullPath(installDirectory).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return new ProcessStartInfo
        {
            FileName = Path.Combine(directory, "AlvaTo.Student.UI.exe"),
            WorkingDirectory = directory,
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { workerArgument },
        };
    }

    /// <summary>
    /// Each worker is started from the running application's base directory.
    /// </summary>
    private static IUninstallApplyWorkerProcess StartUninstallApplyWorker()
        => StartUninstallWorker(CreateUninstallApplyWorkerStartInfo(
            AppContext.BaseDirectory));

    private static IUninstallApplyWorkerProcess StartUninstallPrepareWorker()
        => StartUninstallWorker(CreateUninstallPrepareWorkerStartInfo(
            AppContext.BaseDirectory));

    private static IUninstallApplyWorkerProcess StartUninstallRollbackWorker()
        => StartUninstallWorker(CreateUninstallRollbackWorkerStartInfo(
            AppContext.BaseDirectory));

    /// <summary>
    /// Refuses to start unless the base directory passes the protected-directory policy and the
    /// worker executable exists there.
    /// </summary>
    private static WindowsUninstallApplyWorkerProcess StartUninstallWorker(
        ProcessStartInfo startInfo)
    {
        if (!MachineInstallPathPolicy.IsProtectedMachineInstallDirectory(
                AppContext.BaseDirectory))
        {
            throw new UnauthorizedAccessException(
                "Machine uninstall worker requires a protected Program Files installation.");
        }
        if (!File.Exists(startInfo.FileName))
        {
            throw new FileNotFoundException(
                "Machine uninstall worker entry point is missing.", startInfo.FileName);
        }
        return WindowsUninstallApplyWorkerProcess.Start(startInfo);
    }

    /// <summary>
    /// Never throws: it returns true at once when already configured with the service ACL. An
    /// administrator configures inline; anyone else launches an elevated copy. Both routes must
    /// then pass the stricter service-ACL check again, unlike ConfigureWithinBudget, which verifies
    /// without it.
    /// </summary>
    public static bool EnsureConfigured()
    {
        if (MachineInstallationState.IsConfigured(AppContext.BaseDirectory, requireServiceAcl: true))
        {
            return true;
        }
        if (IsAdministrator())
        {
            try
            {
                return ConfigureWithinBudget(ElevatedProcessTimeout)
                    && MachineInstallationState.IsConfigured(AppContext.BaseDirectory, requireServiceAcl: true);
            }
            catch (Exception error)
            {
                InstallHookLog.Write("inline machine configure 실패 — " + error.GetType().Name + ": " + error.Message);
                return false;
            }
        }

        try
        {
            using Process process = StartElevatedConfigurator();
            // Waits up to 240000 ms; on timeout the whole process tree is killed.
            if (!process.WaitForExit((int)ElevatedProcessTimeout.TotalMilliseconds))
            {
                // An InvalidOperationException from Kill is ignored, and the timeout still returns
                // false.
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                InstallHookLog.Write("machine configure 프로세스 시간 초과");
                return false;
            }
            // Success needs exit code 0 and a fresh configuration check.
            return process.ExitCode == 0 && MachineInstallationState.IsConfigured(AppContext.BaseDirectory, requireServiceAcl: true);
        }
        catch (System.ComponentModel.Win32Exception error) when (error.NativeErrorCode == 1223)
        {
            InstallHookLog.Write("machine configure UAC 취소");
            return false;
        }
        catch (Exception error)
        {
            InstallHookLog.Write("machine configure 실행 실패 — " + error.GetType().Name + ": " + error.Message);
            return false;
        }
    }

    /// <summary>
    /// One stopwatch spans validation, registration and verification. Running out of budget at any
    /// checkpoint returns false with a log line instead of throwing, while exceptions from
    /// registration propagate.
    /// </summary>
    private static bool ConfigureWithinBudget(
        TimeSpan timeout,
        bool forceRegistration = false,
        bool captureRollbackJournal = false)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        if (!ValidateSecureLayoutWithinBudget(
                MachineInstallationState.GetProtectedFiles(AppContext.BaseDirectory),
                GetUnprivilegedCurrentSid(),
                timeout,
                stopwatch))
        {
            InstallHookLog.Write("machine configure 거부: 안전하지 않은 Program Files 경로/ACL (base=" + AppContext.BaseDirectory + ")");
            return false;
        }
        if (Remaining(timeout, stopwatch) <= TimeSpan.Zero)
        {
            InstallHookLog.Write("machine configure 검증 후 absolute budget 소진");
            return false;
        }
        bool configuredBeforeRegistration = MachineInstallationState.IsConfigured(
            AppContext.BaseDirectory, requireServiceAcl: false);
        // The install hook forces registration. Other callers register only when the installation
        // is not yet configured, so an already configured machine skips it.
        if (ShouldRegisterServices(forceRegistration, configuredBeforeRegistration))
        {
            TimeSpan registrationBudget = Remaining(timeout, stopwatch);
            if (registrationBudget <= TimeSpan.Zero)
            {
                InstallHookLog.Write("machine configure registration 예산 소진");
                return false;
            }
            InstallerHooks.RegisterServices(registrationBudget, captureRollbackJournal);
        }
        if (Remaining(timeout, stopwatch) <= TimeSpan.Zero)
        {
            InstallHookLog.Write("machine configure 검증 전 absolute budget 소진");
            return false;
        }
        bool configured = MachineInstallationState.IsConfigured(AppContext.BaseDirectory, requireServiceAcl: false);
        InstallHookLog.Write(configured ? "machine configure 검증 완료" : "machine configure 후 검증 실패");
        return configured;
    }

    /// <summary>
    /// 강제 등록이거나 아직 구성되지 않은 경우에만 서비스를 등록함.
    /// </summary>
    internal static bool ShouldRegisterServices(
        bool forceRegistration,
        bool configuredBeforeRegistration)
        => forceRegistration || !configuredBeforeRegistration;

    // 큰/지연된 tree도 안전하지 않은 값으로 완료하지 않고 같은 호출자 absolute deadline 안에서 판단함.
    private static bool ValidateSecureLayoutWithinBudget(
        string[] protectedFiles,
        SecurityIdentifier? currentUserSid,
        TimeSpan budget,
        Stopwatch startedAt)
    {
        TimeSpan remaining = Remaining(budget, startedAt);
        if (remaining <= TimeSpan.Zero)
        {
            return false;
        }
        // Validation runs on the thread pool so the wait can be bounded. On timeout the method
        // returns false without waiting for the task, and an exception from the task arrives as an
        // AggregateException that is logged and returns false.
        Task<bool> validation = Task.Run(() => MachineInstallPathPolicy.IsSecureMachineInstallDirectory(
            AppContext.BaseDirectory, protectedFiles, currentUserSid));
        try
        {
            if (!validation.Wait(remaining))
            {
                InstallHookLog.Write("machine configure 전체 tree ACL 검증 시간 초과");
                return false;
            }
            return validation.Result;
        }
        catch (AggregateException error)
        {
            InstallHookLog.Write("machine configure tree ACL 검증 실패 — " + error.Flatten().InnerException?.Message);
            return false;
        }
    }

    /// <summary>
    /// Clamps at zero, which is why callers test with &lt;= TimeSpan.Zero.
    /// </summary>
    private static TimeSpan Remaining(TimeSpan budget, Stopwatch startedAt)
    {
        TimeSpan remaining = budget - startedAt.Elapsed;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// The runas verb needs UseShellExecute, and Process.Start can return null in that mode, which
    /// is turned into an exception here.
    /// </summary>
    private static Process StartElevatedConfigurator()
    {
        string exePath = Path.Combine(AppContext.BaseDirectory, "AlvaTo.Student.UI.exe");
        if (!File.Exists(exePath))
        {
            throw new FileNotFoundException("Machine installer entry point is missing.", exePath);
        }
        Process? process = Process.Start(new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = true,
            Verb = "runas",
            ArgumentList = { "--alvato-complete-machine-install" },
        });
        return process ?? throw new InvalidOperationException("Machine installer process failed to start.");
    }

    /// <summary>
    /// Checks the current token's role. A filtered, non-elevated administrator token reports false.
    /// </summary>
    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity)
            .IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Returns null for an administrator; otherwise it returns the user SID that the layout
    /// validation receives.
    /// </summary>
    private static SecurityIdentifier? GetUnprivilegedCurrentSid()
    {
        if (IsAdministrator())
        {
            return null;
        }
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        return identity.User;
    }
}
