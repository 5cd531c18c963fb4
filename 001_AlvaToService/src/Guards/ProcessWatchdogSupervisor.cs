/*
 * Checks whether the watchdog is running and brings it back through its Windows service
 * registration, with all registry, SCM and process access going through an
 * IWatchdogRecoveryRuntime. Each method first takes a fresh snapshot of the service, so every call
 * reflects the current registry and SCM state. A process found on its own counts as the watchdog
 * only when the service is Missing and direct start was allowed at construction. TrySpawnAsync
 * returns the running id, starts a Stopped service, launches the executable directly, or refuses.
 * Failures, except cancellation of the caller's own token, are logged and reported as false or
 * null.
 */
using Serilog;

namespace AlvaTo.Service.Guards;

[global::System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ProcessWatchdogSupervisor : IWatchdogSupervisor
{
    /// <summary>
    /// Both methods query this one service name, so changing it changes which registration is
    /// checked and started.
    /// </summary>
    private const string WatchdogServiceName = "AlvaToWatchdog";

    private readonly string _watchdogExePath;
    private readonly Serilog.Core.Logger _logger;
    private readonly IWatchdogRecoveryRuntime _runtime;
    private readonly bool _allowDirectProcessStart;

    public ProcessWatchdogSupervisor(
        string watchdogExePath,
        Serilog.Core.Logger logger,
        bool allowDirectProcessStart = false)
        : this(
            watchdogExePath,
            logger,
            new WindowsWatchdogRecoveryRuntime(),
            allowDirectProcessStart)
    {
    }

    /// <summary>
    /// The runtime is injected here, while the public constructor always supplies the Windows
    /// implementation.
    /// </summary>
    internal ProcessWatchdogSupervisor(
        string watchdogExePath,
        Serilog.Core.Logger logger,
        IWatchdogRecoveryRuntime runtime,
        bool allowDirectProcessStart)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(watchdogExePath);
        // Resolved once to an absolute path, so every later comparison with the registry ImagePath
        // and process images uses the same form; a relative argument resolves against the working
        // directory at construction.
        _watchdogExePath = Path.GetFullPath(watchdogExePath);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _allowDirectProcessStart = allowDirectProcessStart;
    }

    public Task<bool> IsRunningAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        try
        {
            var snapshot = _runtime.QueryRegisteredService(
                WatchdogServiceName,
                _watchdogExePath);

            if (snapshot.State == WatchdogServiceState.Active)
            {
                return Task.FromResult(true);
            }

            // Stopped and Untrusted services never fall through to a process lookup, so a matching
            // process alone never counts while a registration exists.
            if (_allowDirectProcessStart &&
                snapshot.State == WatchdogServiceState.Missing)
            {
                var pid = _runtime.FindExactProcessId(_watchdogExePath);
                // A null or non-positive id reports not running.
                return Task.FromResult(pid is > 0);
            }

            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            // Any runtime failure is reported as not running instead of being thrown to the
            // caller.
            _logger.Warning(ex, "Watchdog SCM 상태 확인 실패");
            return Task.FromResult(false);
        }
    }

    public Task<int?> TrySpawnAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        try
        {
            var snapshot = _runtime.QueryRegisteredService(
                WatchdogServiceName,
                _watchdogExePath);

            switch (snapshot.State)
            {
                case WatchdogServiceState.Active:
                    // The id may be null if no process with the exact image path was found.
                    return Task.FromResult(snapshot.ProcessId);
                case WatchdogServiceState.Stopped:
                    // Last cancellation check before the call that changes system state.
                    ct.ThrowIfCancellationRequested();
                    return Task.FromResult(
                        _runtime.StartRegisteredService(
                            WatchdogServiceName,
                            _watchdogExePath));
                // This guarded case must come before the plain Missing case, which otherwise would
                // catch Missing first.
                case WatchdogServiceState.Missing when _allowDirectProcessStart:
                    ct.ThrowIfCancellationRequested();
                    return Task.FromResult(_runtime.StartDirectProcess(_watchdogExePath));
                case WatchdogServiceState.Missing:
                case WatchdogServiceState.Untrusted:
                    _logger.Warning(
                        "Watchdog SCM 복구 거부: state={State}, directStart={DirectStart}",
                        snapshot.State,
                        _allowDirectProcessStart);
                    return Task.FromResult<int?>(null);
                default:
                    // Reached only for a value outside the four declared states; the generic catch
                    // below turns this throw into a logged null.
                    throw new InvalidOperationException(
                        $"Unknown Watchdog service state: {snapshot.State}.");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown only when the caller's token was cancelled; any other
            // OperationCanceledException is logged and returns null.
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Watchdog SCM 복구 실패");
            return Task.FromResult<int?>(null);
        }
    }
}
