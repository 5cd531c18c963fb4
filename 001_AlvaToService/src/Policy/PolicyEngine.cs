using System.Collections.Immutable;
using AlvaTo.BehaviorAnalysis;
using AlvaTo.BehaviorAnalysis.Dsl;
using Serilog;

namespace AlvaTo.Service.Policy;

/// <summary>
/// Service 데몬의 in-memory 정책 스냅샷.
/// 프로그램/프로그램 설정으로부터 BLOCKED / ALLOWED 프로세스·도메인 set 을 도출하고,
/// Proctoring(strict) 모드 동안에는 별도로 고정된 도메인 set 을 내보낸다.
/// </summary>
public sealed class PolicyEngine : IDisposable
{
    private ImmutableDictionary<string, BehaviorRule> _rules;
    private PolicyMode _mode;
    private ProctoringWebPolicyMode _proctoringWebPolicyMode;
    private readonly ILogger _logger;
    private readonly IProctoringInstallLock _proctoringInstallLock;
    private bool _disposed;

    /// <summary>
    /// This flag is only ever set to true in this class, so once set, every later mode change is
    /// limited to Idle.
    /// </summary>
    private bool _emergencyRecovery;

    // Proctoring orchestration receives this immutable allow/block set as a single value.
    // Independent hashset fields would make the predicate pair observable
    // as a partially applied state.
    private ProctoringProcessPolicy _proctoringProcessPolicy;

    /// <summary>
    /// Null means no proctoring projection is stored. Leaving Proctoring resets it to null.
    /// </summary>
    private (ImmutableHashSet<string> Blocked, ImmutableHashSet<string> ExamAllowed)? _proctoringDomains;

    public ProctoringProcessPolicy ProctoringProcessPolicy
    {
        get
        {
            lock (_swapLock)
            {
                return _proctoringProcessPolicy;
            }
        }
    }

    public void SetProctoringProcessPolicy(
        IEnumerable<string> blocked,
        IEnumerable<string> allowed,
        bool enabled,
        string reason)
    {
        ArgumentNullException.ThrowIfNull(blocked);
        ArgumentNullException.ThrowIfNull(allowed);
        // Normalization runs before the lock so caller sequences are never enumerated while
        // holding it. Names that normalize to empty are dropped, and names differing only in case
        // collapse to one entry.
        var candidate = new ProctoringProcessPolicy(
            enabled,
            blocked.Select(AlvaTo.Service.Guards.ProcessNameNormalizer.NormalizeForDecisionKey)
                .Where(static value => value.Length > 0)
                .ToImmutableHashSet(StringComparer.OrdinalIgnoreCase),
            allowed.Select(AlvaTo.Service.Guards.ProcessNameNormalizer.NormalizeForDecisionKey)
                .Where(static value => value.Length > 0)
                .ToImmutableHashSet(StringComparer.OrdinalIgnoreCase));

        lock (_swapLock)
        {
            _proctoringProcessPolicy = candidate;
        }

        // The mode is not changed here, so the event reports the current mode as both old and new.
        // The two reads are separate lock acquisitions.
        Changed?.Invoke(this, new PolicyChangedEventArgs(
            PolicyChangeKind.ReplaceAll,
            "proctoring.processes",
            Mode,
            Mode,
            reason));
    }

    public void ClearProctoringProcessPolicy()
    {
        lock (_swapLock)
        {
            _proctoringProcessPolicy = null;
        }

        Changed?.Invoke(this, new PolicyChangedEventArgs(
            PolicyChangeKind.ReplaceAll,
            "proctoring.processes"));
    }

    /// <summary>
    /// True once emergency recovery has been entered. It is intentionally
    /// separate from <see cref="Mode"/>.
    /// </summary>
    internal bool IsEmergencyRecovery
    {
        get
        {
            lock (_swapLock)
            {
                return _emergencyRecovery;
            }
        }
    }

    /// <summary>
    /// This only sets the flag. It neither changes the mode nor raises Changed.
    /// </summary>
    internal void EnterEmergencyRecoveryWithinTransition()
    {
        lock (_swapLock)
        {
            _emergencyRecovery = true;
        }
    }

    /// <summary>
    /// 정책 변경 시 발생. 구독자는 즉시 DB 저장 또는 Hub 이벤트 발송 등을 선택.
    /// 이벤트 핸들러는 동기 실행되므로 과도한 작업은 비동기로 전환해 두 것을 권장.
    ///
    /// 호출 규약:
    /// - lock 외부 호출: _swapLock 을 잡지 않은 상태에서 event 발사.
    ///   subscriber 가 PolicyEngine property 를 호출해도 deadlock 이 생기지 않는다.
    /// </summary>
    public event EventHandler<PolicyChangedEventArgs>? Changed;

    private ImmutableDictionary<Guid, Program> _programs = ImmutableDictionary<Guid, Program>.Empty;
    private ImmutableDictionary<Guid, Programconfig> _programconfigs = ImmutableDictionary<Guid, Programconfig>.Empty;
    private ImmutableHashSet<string> _blockedDomains = ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);
    private ImmutableHashSet<string> _blockedProcesses = ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);
    private ImmutableHashSet<string> _allowedDomains = ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);
    private ImmutableHashSet<string> _allowedProcesses = ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);
    private ImmutableHashSet<string> _allowedExamDomains = ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tracked separately so the recompute and ReplaceAllowedProcesses can tell runtime entries
    /// from programconfig entries.
    /// </summary>
    private ImmutableHashSet<string> _runtimeAllowedProcesses = ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);
    private PersonaWeights _weights = PersonaWeights.Default;
    private readonly object _swapLock = new();
    private readonly SemaphoreSlim _modeTransition = new(1, 1);

    public PolicyEngine(IEnumerable<BehaviorRule> initialRules, ILogger logger, IProctoringInstallLock? proctoringInstallLock = null)
    {
        ArgumentNullException.ThrowIfNull(initialRules);
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<PolicyEngine>();
        _proctoringInstallLock = proctoringInstallLock ?? DisabledProctoringInstallLock.Instance;
        // Rule ids are compared ordinally, so they are case-sensitive, unlike the case-insensitive
        // process and domain sets.
        _rules = initialRules.ToImmutableDictionary(r => r.Id, StringComparer.Ordinal);
        _logger.Information("PolicyEngine 초기 로드: {Count}개 rule", _rules.Count);
    }

    // ----------------------------- 상태 -----------------------------

    /// <summary>현재 유효한 blocked domain set. Proctoring 중 고정 도메인 set 이 있으면 그것을 내보낸다.</summary>
    public ImmutableHashSet<string> BlockedDomains
    {
        get
        {
            lock (_swapLock)
            {
                // A projection is used only while in Proctoring and only if one was stored.
                // Proctoring without ReplaceProctoringDomains falls back to the normal domain
                // sets.
                return _mode == PolicyMode.Proctoring && _proctoringDomains is { } sets
                    ? sets.Blocked
                    : _blockedDomains;
            }
        }
    }

    public ImmutableHashSet<string> BlockedProcesses
    {
        get { lock (_swapLock) return _blockedProcesses; }
    }

    public ImmutableHashSet<string> AllowedDomains
    {
        get
        {
            lock (_swapLock)
            {
                return _mode == PolicyMode.Proctoring && _proctoringDomains is { } sets
                    ? sets.ExamAllowed
                    : _allowedDomains;
            }
        }
    }

    public ImmutableHashSet<string> AllowedProcesses
    {
        get { lock (_swapLock) return _allowedProcesses; }
    }

    public ImmutableHashSet<string> AllowedExamDomains
    {
        get
        {
            lock (_swapLock)
            {
                return _mode == PolicyMode.Proctoring && _proctoringDomains is { } sets
                    ? sets.ExamAllowed
                    : _allowedExamDomains;
            }
        }
    }

    public PersonaWeights Weights
    {
        get { lock (_swapLock) return _weights; }
    }

    public PolicyMode Mode
    {
        get { lock (_swapLock) return _mode; }
    }

    public ProctoringWebPolicyMode ProctoringWebPolicyMode
    {
        get { lock (_swapLock) return _proctoringWebPolicyMode; }
    }

    public bool StrictMode => Mode == PolicyMode.Proctoring;

    /// <summary>
    /// Whether installation changes are currently blocked. This is queried from the
    /// proctoring install lock at runtime and is not persisted here.
    /// </summary>
    public bool InstallationChangeBlocked => _proctoringInstallLock.IsInstallationChangeBlocked();

    internal IDisposable? TryAcquireInstallationChangeLease()
        => _proctoringInstallLock.TryAcquireInstallationChangeLease();

    public ImmutableDictionary<Guid, Program> Programs
    {
        get { lock (_swapLock) return _programs; }
    }

    public ImmutableDictionary<Guid, Programconfig> Programconfigs
    {
        get { lock (_swapLock) return _programconfigs; }
    }

    // ----------------------------- mutator -----------------------------

    /// <summary>정책 모드 변경. mode transition semaphore 로 직렬화된다.</summary>
    public bool SetMode(PolicyMode mode, string reason)
    {
        using var transition = AcquireModeTransition();
        return SetModeWithinTransition(mode, reason);
    }

    /// <summary>
    /// Changes the mode and publishes the change. Leaving Proctoring is rejected
    /// unless <paramref name="allowProctoringExit"/> is set.
    /// </summary>
    internal bool SetModeWithinTransition(
        PolicyMode mode,
        string reason,
        bool allowProctoringExit = false,
        string? proctoringSessionIdentity = null)
    {
        var change = SetModeWithinTransitionDeferredNotification(
            mode, reason, allowProctoringExit, proctoringSessionIdentity);
        if (change is null)
        {
            return false;
        }

        // This runs after the swap lock is released, so subscribers may re-enter the engine.
        PublishDeferredChange(change);
        return true;
    }

    /// <summary>
    /// Changes the mode and returns the change event without publishing it.
    /// Returns null when the transition is rejected: during emergency recovery only
    /// Idle is accepted, and leaving Proctoring requires an explicit exit.
    /// </summary>
    internal PolicyChangedEventArgs? SetModeWithinTransitionDeferredNotification(
        PolicyMode mode,
        string reason,
        bool allowProctoringExit = false,
        string? proctoringSessionIdentity = null)
    {
        PolicyMode oldMode;
        lock (_swapLock)
        {
            oldMode = _mode;
            // The emergency check runs first, but an Idle request from Proctoring during recovery
            // still needs allowProctoringExit to pass the next check.
            if (_emergencyRecovery && mode != PolicyMode.Idle)
            {
                return null;
            }

            if (oldMode == PolicyMode.Proctoring
                && mode != PolicyMode.Proctoring
                && !allowProctoringExit)
            {
                _logger.Warning(
                    "PolicyEngine non-terminal Proctoring downgrade 거부 {Old} → {New} (reason={Reason})",
                    oldMode, mode, reason);
                return null;
            }

            // EnterProctoring runs before _mode is written. If it throws, the mode stays unchanged
            // and no event is produced.
            if (mode == PolicyMode.Proctoring)
            {
                _proctoringInstallLock.EnterProctoring(proctoringSessionIdentity);
            }

            _mode = mode;

            // Leaving Proctoring drops the strict-only domain projection so the
            // retained normal domain policy takes effect in the same transition.
            if (oldMode == PolicyMode.Proctoring && mode != PolicyMode.Proctoring)
            {
                _proctoringDomains = null;
            }
        }
        _logger.Information(
            "PolicyEngine.SetMode {Old} → {New} (reason={Reason})",
            oldMode, mode, reason);
        return new PolicyChangedEventArgs(
            PolicyChangeKind.Upsert,
            "mode",
            oldMode,
            mode,
            reason ?? string.Empty,
            proctoringSessionIdentity);
    }

    /// <summary>
    /// Publishes a deferred change outside of the swap lock. A subscriber can
    /// synchronously re-enter <see cref="StrictMode"/> or mutate this engine.
    /// </summary>
    internal void PublishDeferredChange(PolicyChangedEventArgs change)
    {
        ArgumentNullException.ThrowIfNull(change);
        Changed?.Invoke(this, change);
    }

    /// <summary>
    /// interactive PolicyMode (<see cref="PolicyMode.Idle"/> / <see cref="PolicyMode.FocusTime"/>)
    /// 만 적용한다. 현재 Proctoring 이면 strict 우선 유지하고 거부한다.
    /// emergency recovery 중에는 Idle 만 허용한다.
    /// </summary>
    public bool TrySetInteractiveMode(PolicyMode mode, string reason)
    {
        using var transition = AcquireModeTransition();
        return TrySetInteractiveModeWithinTransition(mode, reason);
    }

    internal bool TrySetInteractiveModeWithinTransition(PolicyMode mode, string reason)
    {
        // Idle / Test 외의 mode 는 본 경로로 진입 불가 — 별도 호출자만 허용.
        if (mode != PolicyMode.Idle && mode != PolicyMode.FocusTime)
        {
            return false;
        }
        PolicyMode oldMode;
        lock (_swapLock)
        {
            // This path never enters Proctoring, so the install lock is not touched.
            if (_mode == PolicyMode.Proctoring)
            {
                // strict 모드 보호 — registry 가 Idle 이어도 strict 우선 유지.
                return false;
            }
            if (_emergencyRecovery && mode != PolicyMode.Idle)
            {
                return false;
            }
            oldMode = _mode;
            _mode = mode;
        }
        _logger.Information(
            "PolicyEngine.TrySetInteractiveMode {Old} → {New} (reason={Reason})",
            oldMode, mode, reason);
        Changed?.Invoke(this, new PolicyChangedEventArgs(
            PolicyChangeKind.Upsert,
            "mode",
            oldMode,
            mode,
            reason ?? string.Empty));
        return true;
    }

    /// <summary>
    /// Serializes one policy mode transition across async callers. The returned token
    /// is intentionally single-owner so a caller cannot release another transition's
    /// critical section.
    /// </summary>
    internal async ValueTask<ModeTransitionLease> AcquireModeTransitionAsync(CancellationToken cancellationToken)
    {
        // If cancellation fires during the wait, no lease is created, so nothing is left to
        // release.
        await _modeTransition.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new ModeTransitionLease(_modeTransition);
    }

    private ModeTransitionLease AcquireModeTransition()
    {
        // This blocks the calling thread. The WithinTransition methods never acquire the semaphore
        // themselves; callers are expected to hold a lease.
        _modeTransition.Wait();
        return new ModeTransitionLease(_modeTransition);
    }

    /// <summary>
    /// Confirms terminal proctoring cleanup by exiting the install lock.
    /// Throws while the engine is still in Proctoring.
    /// </summary>
    internal void ConfirmProctoringEnded(string reason)
    {
        lock (_swapLock)
        {
            if (_mode == PolicyMode.Proctoring)
            {
                throw new InvalidOperationException("Proctoring policy must leave strict mode before confirming terminal cleanup.");
            }
            // ExitProctoring runs under the swap lock, the same lock
            // SetModeWithinTransitionDeferredNotification holds for EnterProctoring, so entry and
            // exit on the install lock cannot interleave.
            _proctoringInstallLock.ExitProctoring();
        }

        _logger.Information("PolicyEngine proctoring terminal cleanup confirmed (reason={Reason})", reason);
    }

    internal ProctoringInstallMarkerIdentityState GetProctoringSessionIdentityState(string sessionIdentity)
        => _proctoringInstallLock.GetProctoringSessionIdentityState(sessionIdentity);

    internal bool ConfirmProctoringEndedForSession(
        string reason,
        string sessionIdentity,
        bool allowLegacyMarker = false)
    {
        bool confirmed;
        lock (_swapLock)
        {
            if (_mode == PolicyMode.Proctoring)
            {
                throw new InvalidOperationException("Proctoring policy must leave strict mode before confirming terminal cleanup.");
            }

            // A false result leaves the install lock in Proctoring and logs nothing; the caller
            // decides what to do with it.
            confirmed = _proctoringInstallLock.TryExitProctoringSession(sessionIdentity, allowLegacyMarker);
        }

        if (confirmed)
        {
            _logger.Information(
                "PolicyEngine identity-bound proctoring cleanup confirmed (reason={Reason}, session={SessionIdentity})",
                reason,
                sessionIdentity);
        }
        return confirmed;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // After this, acquiring a mode transition throws ObjectDisposedException.
        _modeTransition.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>Proctoring 전용 HTTP/HTTPS 정책의 전역 fail-mode. 앱별 allowlist는 일반 store에 유지한다.</summary>
    public void SetProctoringWebPolicyMode(ProctoringWebPolicyMode mode, string reason)
    {
        var change = SetProctoringWebPolicyModeDeferredNotification(mode, reason);
        if (change is not null)
        {
            PublishDeferredChange(change);
        }
    }

    /// <summary>
    /// Changes the proctoring web policy mode and returns the change event without
    /// publishing it. Returns null when the mode is unchanged.
    /// </summary>
    internal PolicyChangedEventArgs? SetProctoringWebPolicyModeDeferredNotification(
        ProctoringWebPolicyMode mode, string reason)
    {
        var changed = false;
        PolicyMode currentMode = PolicyMode.Idle;
        lock (_swapLock)
        {
            // An unchanged mode returns null, so there is no log entry and no event.
            if (_proctoringWebPolicyMode != mode)
            {
                _proctoringWebPolicyMode = mode;
                changed = true;
            }
            // The mode is read under the same lock as the write, so the event carries a consistent
            // mode as both old and new.
            currentMode = _mode;
        }
        if (!changed)
        {
            return null;
        }

        _logger.Information(
            "PolicyEngine.SetProctoringWebPolicyMode {Mode} (reason={Reason})",
            mode, reason);
        return new PolicyChangedEventArgs(
            PolicyChangeKind.Upsert,
            "proctoringWebPolicyMode",
            currentMode,
            currentMode,
            reason ?? string.Empty);
    }

    /// <summary>
    /// domains_blocked / domains_allowed_exam 만 단독 교체. processes 와 weights 는 보존.
    ///
    /// parameter 가 null 이면 해당 폴드는 보존, 값이 오면 정규화 후 저장.
    /// </summary>
    public void ReplaceDomains(
        IEnumerable<string>? blocked = null,
        IEnumerable<string>? allowedExam = null)
    {
        // An event is published even when both arguments are null and nothing changed.
        PublishDeferredChange(ReplaceDomainsDeferredNotification(blocked, allowedExam));
    }

    /// <summary>
    /// Proctoring 전용 도메인 set 교체. 일반 도메인 정책과 분리되어 보관되며,
    /// Proctoring 모드에서만 노출된다. Proctoring 을 떠나면 이 set 은 비워진다.
    /// parameter 가 null 이면 기존 값을 보존한다.
    /// </summary>
    public void ReplaceProctoringDomains(
        IEnumerable<string>? blocked = null,
        IEnumerable<string>? allowedExam = null)
    {
        PublishDeferredChange(ReplaceProctoringDomainsDeferredNotification(blocked, allowedExam));
    }

    internal PolicyChangedEventArgs ReplaceProctoringDomainsDeferredNotification(
        IEnumerable<string>? blocked = null,
        IEnumerable<string>? allowedExam = null)
    {
        lock (_swapLock)
        {
            var empty = ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);
            // Null keeps the previous projection, or empty if there is none; a non-null empty
            // sequence clears that side. A projection stored outside Proctoring is kept but only
            // exposed after entering Proctoring.
            var nextBlocked = blocked is null
                ? _proctoringDomains?.Blocked ?? empty
                : NormalizeDomains(blocked);
            var nextAllowed = allowedExam is null
                ? _proctoringDomains?.ExamAllowed ?? empty
                : NormalizeDomains(allowedExam);
            _proctoringDomains = (nextBlocked, nextAllowed);
        }

        return new PolicyChangedEventArgs(
            PolicyChangeKind.ReplaceAll,
            "domains");
    }

    internal PolicyChangedEventArgs ReplaceDomainsDeferredNotification(
        IEnumerable<string>? blocked = null,
        IEnumerable<string>? allowedExam = null)
    {
        lock (_swapLock)
        {
            // Null leaves that set as is. A later program or programconfig change recomputes these
            // sets from the stores and replaces what was written here.
            if (blocked is not null)
            {
                _blockedDomains = NormalizeDomains(blocked);
            }
            if (allowedExam is not null)
            {
                _allowedExamDomains = NormalizeDomains(allowedExam);
                // Normal allowed domains and exam domains become the same set, matching what
                // RecomputeDerivedViewsLocked produces.
                _allowedDomains = _allowedExamDomains;
            }
        }
        _logger.Information(
            "PolicyEngine.ReplaceDomains blocked={BlockedCount} allowedExam={AllowedCount}",
            _blockedDomains.Count, _allowedExamDomains.Count);
        return new PolicyChangedEventArgs(PolicyChangeKind.ReplaceAll, "domains");
    }

    /// <summary>
    /// BLOCKED 프로세스 set 을 정규화 후 통째로 교체한다.
    /// </summary>
    public void ReplaceBlockedProcesses(IEnumerable<string> blocked)
    {
        ArgumentNullException.ThrowIfNull(blocked);
        lock (_swapLock)
        {
            // Like the domain sets, this is replaced by the next RecomputeDerivedViewsLocked run.
            _blockedProcesses = NormalizeProcessNames(blocked);
        }
        _logger.Information("PolicyEngine.ReplaceBlockedProcesses count={Count}", _blockedProcesses.Count);
        Changed?.Invoke(this, new PolicyChangedEventArgs(PolicyChangeKind.ReplaceAll, "processes"));
    }

    /// <summary>
    /// Replaces the runtime allowlist of processes. Entries that did not come from the
    /// previous runtime allowlist are kept.
    /// </summary>
    public void ReplaceAllowedProcesses(IEnumerable<string> allowed, string reason)
    {
        PublishDeferredChange(ReplaceAllowedProcessesDeferredNotification(allowed, reason));
    }

    internal PolicyChangedEventArgs ReplaceAllowedProcessesDeferredNotification(
        IEnumerable<string> allowed,
        string reason)
    {
        ArgumentNullException.ThrowIfNull(allowed);

        PolicyMode mode;
        int count = 0;
        lock (_swapLock)
        {
            var normalizedAllowed = NormalizeProcessNames(allowed);
            var nextAllowed = ImmutableHashSet.CreateBuilder<string>(StringComparer.OrdinalIgnoreCase);

            // Keep entries not contributed by the previous runtime allowlist.
            nextAllowed.UnionWith(_allowedProcesses.Except(_runtimeAllowedProcesses, StringComparer.OrdinalIgnoreCase));
            nextAllowed.UnionWith(normalizedAllowed);

            // This must be stored after the subtraction above, because the next call subtracts
            // exactly this set. Entries also present in the programconfig sets are removed by that
            // subtraction.
            _runtimeAllowedProcesses = normalizedAllowed;
            _allowedProcesses = nextAllowed.ToImmutable();
            count = normalizedAllowed.Count;
            mode = _mode;
        }

        _logger.Information(
            "PolicyEngine.ReplaceAllowedProcesses count={Count} reason={Reason}",
            count,
            reason);
        return new PolicyChangedEventArgs(
            PolicyChangeKind.ReplaceAll,
            "allowedProcesses",
            mode,
            mode,
            reason ?? string.Empty);
    }

    public void ReplacePrograms(IEnumerable<Program> programs)
    {
        ArgumentNullException.ThrowIfNull(programs);
        // ToImmutableDictionary throws on duplicate ids. This happens before the lock, so the
        // stored state is left untouched.
        var immutable = programs.ToImmutableDictionary(p => p.Id);
        lock (_swapLock)
        {
            _programs = immutable;
            RecomputeDerivedViewsLocked();
        }
        _logger.Information("PolicyEngine.ReplacePrograms count={Count}", immutable.Count);
        Changed?.Invoke(this, new PolicyChangedEventArgs(PolicyChangeKind.ReplaceAll, "programs"));
    }

    public void UpsertProgram(Program program)
    {
        ArgumentNullException.ThrowIfNull(program);
        lock (_swapLock)
        {
            _programs = _programs.SetItem(program.Id, program);
            RecomputeDerivedViewsLocked();
        }
        _logger.Information("PolicyEngine.UpsertProgram id={Id} alias={Alias}", program.Id, program.Alias);
        Changed?.Invoke(this, new PolicyChangedEventArgs(PolicyChangeKind.Upsert, $"program:{program.Id}"));
    }

    /// <summary>
    /// 서버 RPC 경로 — programconfigs 다건 추가/갱신.
    /// 호출 협약: 동시 호출 시 lock 으로 직렬화.
    /// </summary>
    public void UpsertProgramconfigs(IEnumerable<Programconfig> configs)
    {
        ArgumentNullException.ThrowIfNull(configs);
        // The list is materialized before the lock. Duplicate ids within it resolve to the last
        // occurrence via SetItem.
        var list = configs.ToList();
        lock (_swapLock)
        {
            var next = _programconfigs;
            foreach (var c in list)
            {
                next = next.SetItem(c.Id, c);
            }
            _programconfigs = next;
            RecomputeDerivedViewsLocked();
        }
        _logger.Information("PolicyEngine.UpsertProgramconfigs count={Count} total={Total}", list.Count, _programconfigs.Count);
        Changed?.Invoke(this, new PolicyChangedEventArgs(PolicyChangeKind.Upsert, "programconfigs"));
    }

    public void ReplaceProgramconfigs(IEnumerable<Programconfig> configs)
    {
        ArgumentNullException.ThrowIfNull(configs);
        var immutable = configs.ToImmutableDictionary(c => c.Id);
        lock (_swapLock)
        {
            _programconfigs = immutable;
            RecomputeDerivedViewsLocked();
        }
        _logger.Information("PolicyEngine.ReplaceProgramconfigs count={Count}", immutable.Count);
        Changed?.Invoke(this, new PolicyChangedEventArgs(PolicyChangeKind.ReplaceAll, "programconfigs"));
    }

    public bool RemoveProgramconfig(Guid id)
    {
        bool removed;
        lock (_swapLock)
        {
            var snapshot = _programconfigs;
            _programconfigs = snapshot.Remove(id);
            // ImmutableDictionary.Remove of a missing key returns the same contents, so an
            // unchanged count means nothing was removed and the recompute and event are skipped.
            removed = snapshot.Count != _programconfigs.Count;
            if (removed) RecomputeDerivedViewsLocked();
        }
        if (removed)
        {
            _logger.Information("PolicyEngine.RemoveProgramconfig id={Id}", id);
            Changed?.Invoke(this, new PolicyChangedEventArgs(PolicyChangeKind.Remove, $"programconfig:{id}"));
        }
        return removed;
    }

    public bool RemoveProgram(Guid id)
    {
        bool removed;
        lock (_swapLock)
        {
            var snapshot = _programs;
            _programs = snapshot.Remove(id);
            removed = snapshot.Count != _programs.Count;
            if (removed) RecomputeDerivedViewsLocked();
        }
        if (removed)
        {
            _logger.Information("PolicyEngine.RemoveProgram id={Id}", id);
            Changed?.Invoke(this, new PolicyChangedEventArgs(PolicyChangeKind.Remove, $"program:{id}"));
        }
        return removed;
    }

    /// <summary>
    /// PERSONA 가중치 갱신. 이벤트는 lock 외부에서 발사한다.
    /// </summary>
    public void SetPersonaWeights(PersonaWeights weights)
    {
        ArgumentNullException.ThrowIfNull(weights);
        lock (_swapLock)
        {
            _weights = weights;
        }
        _logger.Information("PolicyEngine.SetPersonaWeights updated");
        Changed?.Invoke(this, new PolicyChangedEventArgs(PolicyChangeKind.Upsert, "personaWeights"));
    }

    /// <summary>
    /// From Proctoring, false is rejected because SetMode passes no exit permission. The result is
    /// discarded.
    /// </summary>
    public void SetStrictMode(bool strict)
        => SetMode(strict ? PolicyMode.Proctoring : PolicyMode.Idle,
            strict ? "legacy.setStrictMode(true)" : "legacy.setStrictMode(false)");

    /// <summary>
    /// 현재 rule set 의 스냅샷. enforcement 가 목록을 훑을 때 이 스냅샷을 사용하면
    /// 변경과 충돌 없이 순회할 수 있다.
    /// </summary>
    public ImmutableDictionary<string, BehaviorRule> Snapshot => _rules;

    public int Count => _rules.Count;

    /// <summary>rule 을 추가하거나 같은 id 가 있으면 치환. immutable swap.</summary>
    public void Upsert(BehaviorRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        lock (_swapLock)
        {
            var snapshot = _rules;
            _rules = snapshot.SetItem(rule.Id, rule);
            // This is checked against the pre-swap snapshot, so REPLACE means the id existed
            // before this call.
            var replaced = snapshot.ContainsKey(rule.Id);
            _logger.Information("PolicyEngine.Upsert {Kind} rule={Id} version={Version}",
                replaced ? "REPLACE" : "ADD", rule.Id, rule.Version);
        }
        Changed?.Invoke(this, new PolicyChangedEventArgs(PolicyChangeKind.Upsert, rule.Id));
    }

    /// <summary>rule 제거. 없으면 no-op.</summary>
    public bool Remove(string ruleId)
    {
        ArgumentException.ThrowIfNullOrEmpty(ruleId);
        bool removed;
        lock (_swapLock)
        {
            var snapshot = _rules;
            _rules = snapshot.Remove(ruleId);
            removed = snapshot.Count != _rules.Count;
            if (removed) _logger.Information("PolicyEngine.Remove rule={Id}", ruleId);
        }
        if (removed)
        {
            Changed?.Invoke(this, new PolicyChangedEventArgs(PolicyChangeKind.Remove, ruleId));
        }
        return removed;
    }

    /// <summary>full reload — 기존 rule 전부 교체. 환경 부팅/재로드 시점에만 사용.</summary>
    public void ReplaceAll(IEnumerable<BehaviorRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Duplicate rule ids throw here, before the swap, leaving the previous rules in place.
        var immutable = rules.ToImmutableDictionary(r => r.Id, StringComparer.Ordinal);
        lock (_swapLock)
        {
            _rules = immutable;
        }
        _logger.Information("PolicyEngine.ReplaceAll 전체 교체: {Count}개 rule", immutable.Count);
        Changed?.Invoke(this, new PolicyChangedEventArgs(PolicyChangeKind.ReplaceAll, string.Empty));
    }

    private void RecomputeDerivedViewsLocked()
    {
        var procBlocked = ImmutableHashSet.CreateBuilder<string>(StringComparer.OrdinalIgnoreCase);
        var domBlocked = ImmutableHashSet.CreateBuilder<string>(StringComparer.OrdinalIgnoreCase);
        var procAllowed = ImmutableHashSet.CreateBuilder<string>(StringComparer.OrdinalIgnoreCase);
        var domAllowed = ImmutableHashSet.CreateBuilder<string>(StringComparer.OrdinalIgnoreCase);

        // Programconfig 단위 순회: 각 항목의 is_allowed 플래그로 PolicyEngine blocked/allowed 분리.
        // processes 컬럼이 비었으면 Programs.Pc / Web 으로 fallback.
        foreach (var kvp in _programconfigs)
        {
            var cfg = kvp.Value;
            var procExes = cfg.ExeName;
            var domains = cfg.WebpageName;

            // 부속(Program ref) 단위 fallback — Programconfig 의 ExeName/WebpageName 이 비었으면
            // Program 의 Pc/Web 사용.
            if (cfg.ProgramId != Guid.Empty &&
                (string.IsNullOrWhiteSpace(procExes) || string.IsNullOrWhiteSpace(domains)))
            {
                if (_programs.TryGetValue(cfg.ProgramId, out var program))
                {
                    if (string.IsNullOrWhiteSpace(procExes)) procExes = program.Pc;
                    if (string.IsNullOrWhiteSpace(domains)) domains = program.Web;
                }
            }

            var nProc = AlvaTo.Service.Guards.ProcessNameNormalizer.NormalizeForPolicySet(procExes);
            var nDom = NormalizeDomain(domains);

            // The blocked and allowed builders are independent, so two configs disagreeing on one
            // name put it in both sets.
            if (cfg.IsAllowed)
            {
                if (!string.IsNullOrEmpty(nProc)) procAllowed.Add(nProc);
                if (!string.IsNullOrEmpty(nDom)) domAllowed.Add(nDom);
            }
            else
            {
                if (!string.IsNullOrEmpty(nProc)) procBlocked.Add(nProc);
                if (!string.IsNullOrEmpty(nDom)) domBlocked.Add(nDom);
            }
        }

        // 런타임 전용 allowlist — programconfigs 재정산과 분리되어 보존.
        procAllowed.UnionWith(_runtimeAllowedProcesses);

        _blockedProcesses = procBlocked.ToImmutable();
        _blockedDomains = domBlocked.ToImmutable();
        _allowedProcesses = procAllowed.ToImmutable();
        _allowedDomains = domAllowed.ToImmutable();
        // Exam domains always alias the allowed domains after a recompute.
        _allowedExamDomains = _allowedDomains;
    }

    /// <summary>
    /// A null result from the normalizer becomes empty, and every caller skips empty values.
    /// </summary>
    private static string NormalizeDomain(string? raw)
        => AlvaTo.Common.Text.UrlPolicyDomainNormalizer.Normalize(raw) ?? string.Empty;


    private static ImmutableHashSet<string> NormalizeProcessNames(IEnumerable<string> processes)
    {
        var builder = ImmutableHashSet.CreateBuilder<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var proc in processes)
        {
            var normalized = AlvaTo.Service.Guards.ProcessNameNormalizer.NormalizeForPolicySet(proc);
            if (!string.IsNullOrEmpty(normalized)) builder.Add(normalized);
        }
        return builder.ToImmutable();
    }

    private static ImmutableHashSet<string> NormalizeDomains(IEnumerable<string> domains)
    {
        var builder = ImmutableHashSet.CreateBuilder<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in domains)
        {
            var normalized = NormalizeDomain(d);
            if (!string.IsNullOrEmpty(normalized)) builder.Add(normalized);
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// Single-use release token for _modeTransition. Disposing it more than once releases only
    /// once.
    /// </summary>
    internal sealed class ModeTransitionLease : IDisposable
    {
        private SemaphoreSlim? _semaphore;

        public ModeTransitionLease(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent. A second Dispose finds null and releases nothing,
            // so the semaphore (max count 1) is never over-released, which would throw
            // SemaphoreFullException.
            Interlocked.Exchange(ref _semaphore, null)?.Release();
        }
    }
}
