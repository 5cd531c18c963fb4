/*
 * Watches process-start notifications and terminates processes that the active rules reject,
 * publishing an event for each termination attempt. StartAsync subscribes OnProcessStarted to the
 * event source and then starts it, and StopAsync reverses both steps. When a non-Idle mode is set,
 * the mode's PolicyEngine decides; otherwise the legacy ProcessGuardPolicy lists decide. ApplyMode
 * and StartAsync also sweep already-running processes from the optional snapshot source through
 * the same OnProcessStarted path, and a signature of the mode's lists skips repeat sweeps when
 * nothing changed. Mode, engine, legacy policy and the sweep signature are shared under
 * _policyLock, and the kill counter is updated atomically.
 */
using System.Collections;
using System.Collections.Immutable;
using System.Globalization;
using System.Diagnostics;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Policy;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Guards;

/// <summary>
/// 화이트리스트 기반 프로세스 차단 Guard.
/// 새 프로세스가 시작될 때마다 정책을 평가하고, 차단 대상이면 강제 종료 후 이벤트를 발행한다.
/// </summary>
public sealed class ProcessGuard : IHostedService, IAsyncDisposable, IModeAwareGuard, IStrictModeGuard
{
    /// <summary>
    /// One method name serves both policy kills and server-forced kills, and only the payload type
    /// tells them apart.
    /// </summary>
    public const string EventMethod = "block.processKilled";
    public const string TamperProcessBlockedMethod = NativeGuardEventMethods.ProcessBlocked;

    private readonly IProcessEventSource _source;
    private readonly IProcessTerminator _terminator;
    private readonly IEventBus _eventBus;
    private readonly ILogger _logger;
    private readonly IRunningProcessSnapshotSource? _runningProcessSnapshotSource;

    /// <summary>
    /// Guards _policy, _mode, _policyEngine and _lastCurrentProcessSweepSignature together, so
    /// readers see a matching mode and engine.
    /// </summary>
    private readonly object _policyLock = new();
    private ProcessGuardPolicy _policy;

    // 모드 인식 (FocusTime / Proctoring / None).
    private PolicyEngine? _policyEngine;
    /// <summary>
    /// _mode only changes in ApplyMode, together with a non-null engine, so any mode other than
    /// Idle implies that _policyEngine is set.
    /// </summary>
    private PolicyMode _mode = PolicyMode.Idle;
    /// <summary>
    /// Null means the next trigger will sweep running processes regardless of what ran before.
    /// </summary>
    private string? _lastCurrentProcessSweepSignature;

    /// <summary>
    /// The delegate is kept so that StopAsync can unsubscribe the exact instance it subscribed.
    /// </summary>
    private EventHandler<ProcessStartObservation>? _handler;
    private int _killedCount;
    private bool _started;
    private bool _disposed;
    public string GuardId => "ProcessGuard";

    /// <summary>
    /// Keeps the current allow and deny lists and changes only the strict flag. No sweep follows,
    /// so the change affects only processes started afterwards.
    /// </summary>
    public void ApplyStrictMode(bool strict)
    {
        ProcessGuardPolicy current;
        lock (_policyLock) { current = _policy; }
        var next = new ProcessGuardPolicy
        {
            AllowList = current.AllowList,
            DenyList = current.DenyList,
            StrictMode = strict,
        };
        UpdatePolicy(next);
    }

    /// <summary>ModeManager 가 모드 전환 시 호출. FocusTime = 블랙리스트, Proctoring = 화이트리스트.</summary>
    public void ApplyMode(PolicyMode mode, PolicyEngine policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // Mode and engine are written in one locked step so OnProcessStarted never pairs a new
        // mode with an old engine.
        lock (_policyLock)
        {
            _mode = mode;
            _policyEngine = policy;
        }
        _logger.Information("ProcessGuard ApplyMode {Mode}", mode);
        // Processes already running under the previous mode are re-evaluated
        // against the new mode.
        EnforceCurrentProcessesIfActive("mode." + mode.ToString());
    }

    /// <summary>
    /// The volatile read pairs with the Interlocked.Increment calls, so the count is read without a
    /// lock.
    /// </summary>
    public int KilledCount => Volatile.Read(in _killedCount);

    public PolicyMode CurrentMode { get { lock (_policyLock) { return _mode; } } }

    public ProcessGuard(
        IProcessEventSource source,
        IProcessTerminator terminator,
        IEventBus eventBus,
        ILogger logger,
        ProcessGuardPolicy? initialPolicy = null,
        IRunningProcessSnapshotSource? runningProcessSnapshotSource = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(terminator);
        ArgumentNullException.ThrowIfNull(eventBus);
        ArgumentNullException.ThrowIfNull(logger);

        _source = source;
        _terminator = terminator;
        _eventBus = eventBus;
        _logger = logger.ForContext<ProcessGuard>();
        _runningProcessSnapshotSource = runningProcessSnapshotSource;
        // The default policy has empty lists and StrictMode false, so ShouldKill returns false for
        // every name and nothing is killed until a policy or mode is applied.
        _policy = initialPolicy ?? new ProcessGuardPolicy();
    }

    public void UpdatePolicy(ProcessGuardPolicy next)
    {
        ArgumentNullException.ThrowIfNull(next);
        // Only the reference is swapped. OnProcessStarted reads the object outside the lock, so a
        // policy instance should not change after it is passed in.
        lock (_policyLock) { _policy = next; }
        _logger.Information(
            "ProcessGuard policy 교체 (allow={Allow} deny={Deny} strict={Strict})",
            next.AllowList.Count, next.DenyList.Count, next.StrictMode);
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A second StartAsync does nothing. The handler is attached before the source starts, so
        // no start event can arrive before the guard is listening.
        if (_started) return;

        _handler = OnProcessStarted;
        _source.ProcessStarted += _handler;
        await _source.StartAsync(cancellationToken).ConfigureAwait(false);
        _started = true;

        _logger.Information("ProcessGuard 시작");
        // Clearing the signature makes the first sweep after every start run even if the lists
        // match the previous run.
        lock (_policyLock) { _lastCurrentProcessSweepSignature = null; }
        EnforceCurrentProcessesIfActive("guard.start");
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Stopping a guard that never started is a no-op.
        if (!_started) return;

        if (_handler is not null)
        {
            _source.ProcessStarted -= _handler;
            _handler = null;
        }
        await _source.StopAsync().ConfigureAwait(false);
        _started = false;
        // Cleared so the next StartAsync sweeps again.
        lock (_policyLock) { _lastCurrentProcessSweepSignature = null; }
    }

    /// <summary>
    /// server 의 <c>process.kill</c> 명령 → 지정 pid 강제 종료.
    /// 정책과 무관하게 무조건 Kill.
    /// </summary>
    /// <returns>실제 종료 호출이 성공했는지 (false 면 권한/이미 종료 등)</returns>
    public async Task<bool> ForceKillAsync(int pid, string reason, CancellationToken ct)
    {
        // This path skips every policy check and does not require the guard to be started. The
        // counter rises only when TryKill reports success, but the event is published either way
        // with Killed set accordingly.
        bool killed = _terminator.TryKill(pid);
        if (killed) Interlocked.Increment(ref _killedCount);

        var evt = RpcEnvelopeExtensions.WithParams(
            Guid.NewGuid().ToString("N"),
            "event",
            EventMethod,
            new ForceKillPayload(
                Pid: pid,
                Forced: true,
                Killed: killed,
                Reason: reason ?? string.Empty,
                Timestamp: DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)),
            RpcEnvelopeExtensions.CamelCaseOptions);

        await _eventBus.PublishAsync(evt, ct).ConfigureAwait(false);
        _logger.Information("ProcessGuard.ForceKillAsync pid={Pid} killed={Killed} reason={Reason}", pid, killed, reason);
        return killed;
    }

    public async ValueTask DisposeAsync()
    {
        // The flag is set before stopping, so a sweep triggered concurrently sees _disposed and
        // returns. The source is disposed even when StopAsync throws.
        if (_disposed) return;
        _disposed = true;

        try
        {
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "ProcessGuard: Dispose 중 StopAsync 실패");
        }
        _source.Dispose();
    }

    /// <summary>
    /// Does nothing without a snapshot provider, before start, after dispose, or when the signature
    /// is null or unchanged. The new signature is recorded under the lock before capturing, so a
    /// concurrent trigger with the same lists skips its sweep.
    /// </summary>
    private void EnforceCurrentProcessesIfActive(string trigger)
    {
        IRunningProcessSnapshotSource? provider = _runningProcessSnapshotSource;
        if (provider is null)
        {
            return;
        }

        string? signature;
        lock (_policyLock)
        {
            if (!_started || _disposed)
            {
                return;
            }

            signature = BuildCurrentProcessSweepSignatureLocked();
            if (signature is null)
            {
                _lastCurrentProcessSweepSignature = null;
                return;
            }

            // Process starts are the fast path. A mode/policy change requires a
            // bounded snapshot sweep for processes that were already running under
            // the previous policy, but it should not repeat on every management
            // command when nothing changed.
            if (string.Equals(_lastCurrentProcessSweepSignature, signature, StringComparison.Ordinal))
            {
                return;
            }

            _lastCurrentProcessSweepSignature = signature;
        }

        IReadOnlyList<ProcessStartObservation> observations;
        try
        {
            // Capture runs outside the lock so that a slow snapshot does not block mode changes or
            // start-event handling.
            observations = provider.Capture();
        }
        catch (Exception ex)
        {
            lock (_policyLock)
            {
                // The signature is reset only if it is still this sweep's, so a failed capture
                // lets the next trigger retry without erasing a newer sweep's signature.
                if (string.Equals(_lastCurrentProcessSweepSignature, signature, StringComparison.Ordinal))
                {
                    _lastCurrentProcessSweepSignature = null;
                }
            }

            _logger.Warning(ex,
                "ProcessGuard current-process sweep failed trigger={Trigger}",
                trigger);
            return;
        }

        foreach (ProcessStartObservation observation in observations)
        {
            // Entries with no usable pid or name are skipped before they reach the decision logic.
            if (observation.Pid <= 0 || string.IsNullOrWhiteSpace(observation.ProcessName))
            {
                continue;
            }
            // OnProcessStarted is async void, so the decision and TryKill run before this loop
            // continues, while event publishing may finish later.
            OnProcessStarted(this, observation);
        }
    }

    private string? BuildCurrentProcessSweepSignatureLocked()
    {
        // A null result turns off sweeping: Idle, no engine, or FocusTime with an empty block list
        // all return null.
        if (_policyEngine is null || _mode == PolicyMode.Idle)
        {
            return null;
        }

        // Example: FocusTime with blocked {"Game.exe", " chrome.exe"} gives
        // "focus:10:chrome.exe;8:game.exe;". The Proctoring program policy form also includes its
        // Enabled flag, so toggling Enabled alone still causes a fresh sweep.
        return _mode switch
        {
            PolicyMode.FocusTime when _policyEngine.BlockedProcesses.Count > 0 =>
                "focus:" + StableSetSignature(_policyEngine.BlockedProcesses),
            PolicyMode.Proctoring when _policyEngine.ProctoringProcessPolicy is { } processPolicy =>
                "session:" + processPolicy.Enabled + ":" +
                StableSetSignature(processPolicy.Blocked) + ":" +
                StableSetSignature(processPolicy.Allowed),
            PolicyMode.Proctoring =>
                "proctoring:" + StableSetSignature(_policyEngine.AllowedProcesses),
            _ => null,
        };
    }

    /// <summary>
    /// Trimming, lowercasing and ordinal sorting make the result independent of set order and case.
    /// The length prefix keeps values that contain ':' or ';' from running into the next entry.
    /// </summary>
    private static string StableSetSignature(IEnumerable<string> values) =>
        string.Concat(values
            .Select(value => value.Trim().ToLowerInvariant())
            .OrderBy(value => value, StringComparer.Ordinal)
            .Select(value => value.Length.ToString(CultureInfo.InvariantCulture) + ":" + value + ";"));

    /// <summary>
    /// Every failure, including an empty name that makes ShouldKill throw, is caught and logged
    /// here because an async void handler has no caller to receive it.
    /// </summary>
    private async void OnProcessStarted(object? sender, ProcessStartObservation obs)
    {
        try
        {
            PolicyMode mode;
            KillOutcome outcome;
            PolicyEngine? engine;
            lock (_policyLock)
            {
                mode = _mode;
                engine = _policyEngine;
            }

            string reason;
            if (engine is not null && mode != PolicyMode.Idle)
            {
                ImmutableHashSet<string> blocked = engine.BlockedProcesses;
                ImmutableHashSet<string> allowed = engine.AllowedProcesses;
                // In Proctoring mode, a program policy on the engine takes precedence over the
                // engine's generic allow and block sets.
                if (mode == PolicyMode.Proctoring && engine.ProctoringProcessPolicy is { } processPolicy)
                {
                    outcome = processPolicy.Decide(obs.ProcessName);
                    reason = "proctoring.programs";
                }
                else
                {
                    outcome = ProcessKillDecision.Decide(obs.ProcessName, mode, blocked, allowed);
                    reason = mode == PolicyMode.FocusTime ? "focustime.blacklist" : "proctoring.whitelist";
                }
            }
            else
            {
                // 모드 정책 미적용 — legacy ProcessGuardPolicy 사용.
                ProcessGuardPolicy snapshot;
                lock (_policyLock) { snapshot = _policy; }
                // This legacy branch runs only when no mode is active. Its reason is legacy.strict
                // whenever StrictMode is on, even if the name matched the deny list.
                outcome = snapshot.ShouldKill(obs.ProcessName)
                    ? KillOutcome.Terminate
                    : KillOutcome.Ignore;
                reason = snapshot.StrictMode ? "legacy.strict" : "legacy.deny";
            }

            // Only Terminate leads to a kill; every other outcome is ignored without an event.
            if (outcome != KillOutcome.Terminate)
            {
                return;
            }

            bool killed = _terminator.TryKill(obs.Pid);
            if (killed) Interlocked.Increment(ref _killedCount);

            // The events carry the values returned by ProcessEventIdentifier rather than the raw
            // observation name and image path.
            string processNameForEvent = ProcessEventIdentifier.RequiredBasename(obs.ProcessName);
            string? imagePathForEvent = ProcessEventIdentifier.OptionalBasename(obs.ImagePath);
            RpcEnvelope evt = RpcEnvelopeExtensions.WithParams(
                Guid.NewGuid().ToString("N"),
                "event",
                EventMethod,
                new ProcessKilledPayload(
                    Pid: obs.Pid,
                    ProcessName: processNameForEvent,
                    ImagePath: imagePathForEvent,
                    ParentPid: obs.ParentPid,
                    Killed: killed,
                    Timestamp: obs.Timestamp),
                RpcEnvelopeExtensions.CamelCaseOptions);

            // CancellationToken.None is used because an event handler has no caller token to pass
            // on.
            await _eventBus.PublishAsync(evt, CancellationToken.None).ConfigureAwait(false);
            // Since a non-Idle mode implies an engine, the tamper event is published only for
            // mode-based decisions and never for legacy ones.
            if (mode != PolicyMode.Idle)
            {
                RpcEnvelope tamperEvt = RpcEnvelopeExtensions.WithParams(
                    Guid.NewGuid().ToString("N"),
                    "event",
                    TamperProcessBlockedMethod,
                    new TamperProcessBlockedPayload(
                        Pid: obs.Pid,
                        ProcessName: processNameForEvent,
                        ImagePath: imagePathForEvent,
                        Killed: killed,
                        Mode: mode.ToString(),
                        Reason: reason,
                        Timestamp: obs.Timestamp),
                    RpcEnvelopeExtensions.CamelCaseOptions);
                await _eventBus.PublishAsync(tamperEvt, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "ProcessGuard: 처리 실패 pid={Pid} name={Name}", obs.Pid, obs.ProcessName);
        }
    }

    /// <summary>
    /// Timestamp comes from the observation, so it records when the process started, not when it
    /// was killed.
    /// </summary>
    public sealed record ProcessKilledPayload(
        int Pid,
        string ProcessName,
        string? ImagePath,
        int? ParentPid,
        bool Killed,
        DateTimeOffset Timestamp);

    /// <summary>server 명령으로 강제 종료된 페이로드.</summary>
    public sealed record ForceKillPayload(
        int Pid,
        bool Forced, // server 가 명시 요청한 케이스 (audit 플래그)
        bool Killed,
        string Reason,
        string Timestamp);

    /// <summary>
    /// Reason holds the decision label chosen in OnProcessStarted, such as focustime.blacklist or
    /// proctoring.programs.
    /// </summary>
    public sealed record TamperProcessBlockedPayload(
        int Pid,
        string ProcessName,
        string? ImagePath,
        bool Killed,
        string Mode,
        string Reason,
        DateTimeOffset Timestamp);
}
