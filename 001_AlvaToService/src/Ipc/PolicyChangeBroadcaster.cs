/*
 * Subscribes to the policy engine's Changed event while the host runs, and on each change compares
 * the engine's blocked and allowed sets and proctoring web policy mode against the last seen
 * snapshot. When anything relevant differs, it reapplies the mode-aware guards and may add a
 * blocklist diff event and a mode.changed event to a batch; a policy.updated count summary is
 * always appended. Batches are queued under one lock and sent in order by a single drain loop,
 * each batch bounded by a timeout. When the queue is full, older batches without a mode change are
 * evicted first so mode transitions are kept.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading.Channels;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Guards;
using AlvaTo.Service.Policy;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Ipc;

public sealed class PolicyChangeBroadcaster : IHostedService, IDisposable
{
    /// <summary>
    /// Event method names; ContainsModeChange matches on ModeChangedMethod to give mode batches
    /// priority when the queue is full.
    /// </summary>
    public const string ModeChangedMethod = "mode.changed";
    public const string PolicyUpdatedMethod = "policy.updated";
    public const string BlocklistChangedMethod = "policy.blocklist.changed";

    private readonly ILocalIpcServer _ipc;
    private readonly PolicyEngine _policy;
    private readonly IReadOnlyList<IModeAwareGuard> _modeAwareGuards;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    private static readonly TimeSpan DefaultBroadcastTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Cancelled by StopAsync or Dispose; the drain loop checks it before each batch, and each
    /// batch's timeout token is linked to it, so stopping also aborts an in-flight send.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Guards the pending queue, the snapshot fields and _broadcastDrainActive; guard ApplyMode
    /// calls also run while it is held.
    /// </summary>
    private readonly object _broadcastGate = new();
    /// <summary>
    /// Each entry holds the envelopes produced by one change event, sent together and in order.
    /// </summary>
    private readonly Queue<RpcEnvelope[]> _pendingBroadcastBatches = new();
    internal TimeSpan BroadcastTimeout { get; set; } = DefaultBroadcastTimeout;
    private EventHandler<PolicyChangedEventArgs>? _handler;
    /// <summary>
    /// True while a drain loop owns the queue; it is only read and written under _broadcastGate, so
    /// at most one loop runs at a time.
    /// </summary>
    private bool _broadcastDrainActive;
    /// <summary>
    /// At this many queued batches, QueueBroadcastBatchWithinLock evicts a batch or drops the
    /// incoming one.
    /// </summary>
    private const int MaxPendingBroadcastBatches = 64;

    // 직전 Blocked 리스트 — DIFF 검사용 (모든 폴링을 broadcast 하지 않고 변경분만).
    private ImmutableHashSet<string> _lastBlockedDomains = ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);
    private ImmutableHashSet<string> _lastBlockedProcesses = ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);
    private ImmutableHashSet<string> _lastAllowedDomains = ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);
    private ImmutableHashSet<string> _lastAllowedProcesses = ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at the enum's default value, so the first change event compares against that value.
    /// </summary>
    private ProctoringWebPolicyMode _lastProctoringWebPolicyMode;

    public PolicyChangeBroadcaster(
        ILocalIpcServer ipc,
        PolicyEngine policy,
        IEnumerable<IModeAwareGuard> modeAwareGuards,
        ILogger logger,
        TimeProvider? timeProvider = null)
    {
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        ArgumentNullException.ThrowIfNull(modeAwareGuards);
        // The guard sequence is enumerated once here, so later loops do not re-run the caller's
        // enumerable.
        _modeAwareGuards = [.. modeAwareGuards];
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext<PolicyChangeBroadcaster>();
        // A substitute TimeProvider can drive the per-batch timeout timer; without one the system
        // clock is used.
        _time = timeProvider ?? TimeProvider.System;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The delegate is stored so that exactly this instance can be unsubscribed in StopAsync or
        // Dispose.
        _handler = OnPolicyChanged;
        _policy.Changed += _handler;
        _logger.Information("PolicyChangeBroadcaster 구독 시작");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (_handler is not null)
        {
            _policy.Changed -= _handler;
            _handler = null;
        }

        // Cancellation makes the drain loop exit at its next check, and clearing the queue
        // discards batches that were never sent.
        _stopping.Cancel();
        lock (_broadcastGate)
            _pendingBroadcastBatches.Clear();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (_handler is not null)
        {
            _policy.Changed -= _handler;
            _handler = null;
        }

        _stopping.Cancel();
        _stopping.Dispose();
        GC.SuppressFinalize(this);
    }

    private void OnPolicyChanged(object? sender, PolicyChangedEventArgs e)
    {
        bool shouldDrain;
        // The engine may raise Changed from several threads; the lock keeps the snapshot
        // compare-and-update and the enqueue atomic per event.
        lock (_broadcastGate)
        {
            shouldDrain = BuildAndQueuePolicyChangeWithinLock(e);
        }

        // Only the call that switched _broadcastDrainActive on starts a loop, and it does not wait
        // for IPC, so the engine's event is not blocked by slow clients.
        if (shouldDrain)
            _ = DrainBroadcastQueueAsync();
    }

    private bool BuildAndQueuePolicyChangeWithinLock(PolicyChangedEventArgs e)
    {
        // 1) 모드 변경 — 명시적 broadcast.
        var broadcasts = new List<RpcEnvelope>(3);
        // A "mode" event whose old and new mode are equal does not count as a mode change.
        var modeChanged = string.Equals(e.RuleId, "mode", StringComparison.Ordinal) && e.OldMode != e.NewMode;

        // 2) Blocklist 변경 감지 — PolicyEngine.Reload 마다 broadcast 가 발행되니 set 변경이 일어나지 않은 폴링은 skip.
        var currentDomains = _policy.BlockedDomains;
        var currentProcesses = _policy.BlockedProcesses;
        // SetEquals ignores order, so a reload that yields the same entries in a different order
        // is not reported as a blocklist change.
        var blockedSetChanged = !currentDomains.SetEquals(_lastBlockedDomains)
                             || !currentProcesses.SetEquals(_lastBlockedProcesses);

        var currentAllowedDomains = _policy.AllowedDomains;
        var currentAllowedProcesses = _policy.AllowedProcesses;
        var allowedSetChanged = !currentAllowedDomains.SetEquals(_lastAllowedDomains)
                             || !currentAllowedProcesses.SetEquals(_lastAllowedProcesses);

        var currentProctoringWebPolicyMode = _policy.ProctoringWebPolicyMode;
        var proctoringWebPolicyModeChanged = currentProctoringWebPolicyMode != _lastProctoringWebPolicyMode;

        // The "proctoring.processes" rule forces guard reapplication even when no set or mode
        // differs.
        if (modeChanged || blockedSetChanged || allowedSetChanged || proctoringWebPolicyModeChanged
            || string.Equals(e.RuleId, "proctoring.processes", StringComparison.Ordinal))
        {
            // Example: last {a.com, b.com} and current {b.com, c.com} give added [c.com] and
            // removed [a.com]; the process arrays are derived the same way.
            var addedDomains = currentDomains.Except(_lastBlockedDomains).ToArray();
            var removedDomains = _lastBlockedDomains.Except(currentDomains).ToArray();
            var addedProcesses = currentProcesses.Except(_lastBlockedProcesses).ToArray();
            var removedProcesses = _lastBlockedProcesses.Except(currentProcesses).ToArray();

            // All five snapshots advance together whenever this branch runs, so the next event
            // diffs against this state.
            _lastBlockedDomains = currentDomains;
            _lastBlockedProcesses = currentProcesses;
            _lastAllowedDomains = currentAllowedDomains;
            _lastAllowedProcesses = currentAllowedProcesses;
            _lastProctoringWebPolicyMode = currentProctoringWebPolicyMode;

            // When the mode also changed, no blocklist diff event is sent, and because the
            // snapshot has already advanced, that diff is not reported later either.
            if (blockedSetChanged && !modeChanged)
            {
                _logger.Information(
                    "PolicyChangeBroadcaster: 차단 리스트 변경 감지 (+domain={AddD}, -domain={RemD}, +proc={AddP}, -proc={RemP}) — Guards 재적용.",
                    addedDomains.Length, removedDomains.Length, addedProcesses.Length, removedProcesses.Length);

                broadcasts.Add(RpcEnvelopeExtensions.WithParams(
                    Guid.NewGuid().ToString("N"),
                    "event",
                    BlocklistChangedMethod,
                    new BlocklistChangedPayload(addedDomains, removedDomains, addedProcesses, removedProcesses),
                    RpcEnvelopeExtensions.CamelCaseOptions));
            }

            // Mode-aware guard 재적용 — 모드 변경은 ApplyMode 자체, 블록리스트 변경도 재적용 (TrustArbitrationGuard 등).
            foreach (var guard in _modeAwareGuards)
            {
                // A throwing guard is logged and skipped, so the remaining guards are still
                // applied.
                try
                {
                    guard.ApplyMode(_policy.Mode, _policy);
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "PolicyChangeBroadcaster: guard {Guard} ApplyMode 실패", guard.GetType().Name);
                }
            }
        }

        // Within a batch, the order is blocklist diff, then mode.changed, then policy.updated.
        if (modeChanged)
        {
            broadcasts.Add(RpcEnvelopeExtensions.WithParams(
                Guid.NewGuid().ToString("N"),
                "event",
                ModeChangedMethod,
                new ModeChangedPayload(
                    e.OldMode.ToString(),
                    e.NewMode.ToString(),
                    e.Reason,
                    e.ProctoringSessionIdentity),
                RpcEnvelopeExtensions.CamelCaseOptions));
        }

        // 3) 일반 policy.updated — Programm 추가/삭제 등.
        var updated = RpcEnvelopeExtensions.WithParams(
            Guid.NewGuid().ToString("N"),
            "event",
            PolicyUpdatedMethod,
            new PolicyUpdatedPayload(
                ProgramCount: _policy.Programs.Count,
                ProgramconfigCount: _policy.Programconfigs.Count,
                BlockedCount: _policy.BlockedProcesses.Count + _policy.BlockedDomains.Count,
                AllowedCount: _policy.AllowedProcesses.Count + _policy.AllowedDomains.Count,
                Mode: _policy.Mode.ToString()),
            RpcEnvelopeExtensions.CamelCaseOptions);
        // policy.updated is appended for every change event, so each event produces a non-empty
        // batch. Its counts come from the engine's properties, which are read again here rather
        // than taken from the captured snapshots.
        broadcasts.Add(updated);

        // True tells OnPolicyChanged that it must start the drain loop.
        return QueueBroadcastBatchWithinLock(broadcasts);
    }

    private bool QueueBroadcastBatchWithinLock(List<RpcEnvelope> broadcasts)
    {
        if (broadcasts.Count == 0)
            return false;

        // Example with 64 queued: the oldest batch without a mode change is removed and the new
        // batch is enqueued. If all 64 carry mode changes, a non-mode incoming batch is dropped,
        // while a mode-carrying one evicts the oldest batch.
        if (_pendingBroadcastBatches.Count >= MaxPendingBroadcastBatches)
        {
            var incomingCarriesMode = ContainsModeChange(broadcasts);
            if (!TryRemoveOldestPendingBatch(batch => !ContainsModeChange(batch), out var removed))
            {
                if (!incomingCarriesMode)
                {
                    _logger.Warning("PolicyChangeBroadcaster: pending IPC queue full of authoritative mode transitions; incoming non-mode batch dropped");
                    return false;
                }

                removed = _pendingBroadcastBatches.Dequeue();
            }

            _logger.Warning("PolicyChangeBroadcaster: pending IPC queue full; lower-priority/oldest batch coalesced in favor of latest state (droppedMode={DroppedMode})",
                ContainsModeChange(removed!));
        }

        _pendingBroadcastBatches.Enqueue(broadcasts.ToArray());

        // A running loop will dequeue this batch, so no second loop is started.
        if (_broadcastDrainActive)
            return false;

        _broadcastDrainActive = true;
        return true;
    }

    private bool TryRemoveOldestPendingBatch(Func<RpcEnvelope[], bool> predicate, out RpcEnvelope[]? removed)
    {
        removed = null;
        var found = false;
        // Rotates exactly Count items through the queue, so kept batches retain their order and
        // only the first match is removed.
        var count = _pendingBroadcastBatches.Count;
        for (var i = 0; i < count; i++)
        {
            var item = _pendingBroadcastBatches.Dequeue();
            if (!found && predicate(item))
            {
                removed = item;
                found = true;
                continue;
            }

            _pendingBroadcastBatches.Enqueue(item);
        }

        return found;
    }

    private static bool ContainsModeChange(IEnumerable<RpcEnvelope> batch)
        => batch.Any(static envelope => envelope.Method == ModeChangedMethod);

    /// <summary>
    /// The lock is held only to dequeue, so new changes can enqueue while a send is in flight. The
    /// empty check and clearing the flag happen under the same lock, so a batch enqueued afterwards
    /// sees the flag off and starts a new loop.
    /// </summary>
    private async Task DrainBroadcastQueueAsync()
    {
        while (true)
        {
            RpcEnvelope[] broadcasts;
            lock (_broadcastGate)
            {
                if (_pendingBroadcastBatches.Count == 0 || _stopping.IsCancellationRequested)
                {
                    _broadcastDrainActive = false;
                    return;
                }

                broadcasts = _pendingBroadcastBatches.Dequeue();
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
            // One-shot timer: it fires once after BroadcastTimeout with an infinite period.
            // ObjectDisposedException is swallowed because the timer can fire while the token
            // source is being disposed at the end of the iteration.
            using var timer = _time.CreateTimer(
                static state =>
                {
                    try { ((CancellationTokenSource)state!).Cancel(); }
                    catch (ObjectDisposedException) { }
                },
                timeout,
                BroadcastTimeout,
                Timeout.InfiniteTimeSpan);

            try
            {
                foreach (var envelope in broadcasts)
                {
                    await _ipc.BroadcastEventAsync(envelope, timeout.Token).ConfigureAwait(false);
                    // After a timeout, the remaining envelopes of this batch are skipped and the
                    // loop moves on to the next batch.
                    if (timeout.IsCancellationRequested)
                        break;
                }
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested)
            {
                // Only timeouts are logged here; the filter passes a cancellation not caused by
                // this token to the general catch, and a stop-driven cancellation is silent.
                if (!_stopping.IsCancellationRequested)
                    _logger.Warning("PolicyChangeBroadcaster: IPC batch timed out after {TimeoutMs}ms", BroadcastTimeout.TotalMilliseconds);
            }
            catch (Exception ex)
            {
                // IPC broadcast 실패는 정책 적용 자체를 막지 않는다 — 로그만 남기고 정책은 Engine 에 반영된 상태 유지.
                _logger.Warning(ex, "PolicyChangeBroadcaster: best-effort IPC batch failed");
            }
        }
    }

    /// <summary>mode.changed 이벤트 payload.</summary>
    public sealed record ModeChangedPayload(string OldMode, string NewMode, string Reason, string? SessionId = null);

    /// <summary>policy.updated 이벤트 payload — 카운트만 (UI 는 필요 시 snapshot 재요청).</summary>
    public sealed record PolicyUpdatedPayload(int ProgramCount, int ProgramconfigCount, int BlockedCount, int AllowedCount, string Mode);

    /// <summary>policy.blocklist.changed 이벤트 payload — DIFF.</summary>
    public sealed record BlocklistChangedPayload(
        string[] AddedDomains, string[] RemovedDomains,
        string[] AddedProcesses, string[] RemovedProcesses);
}
