/*
 * Drives Windows Filtering Platform outbound filters for the current policy mode. ApplyMode and
 * ApplyStrictMode go through QueueApply, which waits out a short debounce and then applies under a
 * one-slot async gate. Each apply first deletes every filter in the guard's sublayer, then
 * installs a blocklist or an allowlist built from DNS-resolved addresses. _applyGate serializes
 * whole operations (start, apply, stop, add, remove), while _modeLock guards the mode fields and
 * wraps each native step so cancellation is checked just before it. StartAsync opens the engine,
 * registers provider and sublayer, and queues a cleanup of the current mode; StopAsync cancels
 * pending work, clears the sublayer and closes the engine. If the engine cannot be opened, the
 * guard still counts as started but does no filtering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Serilog;
using AlvaTo.Service.Policy;

#pragma warning disable SYSLIB1054, CA2101 // DllImport/StructLayout의 CharSet을 명시하는 conversion warnings (intentional; runtime marshalling 정책)

namespace AlvaTo.Service.Guards.Network;

/// <summary>
/// Microsoft Windows Filtering Platform(WFP) 기반 <see cref="IWfpEngine"/> 구현.
/// P/Invoke 로 <c>fwpuclnt.dll</c> 의 <c>FwpmEngineOpen0 / FwpmProviderAdd0 / FwpmSubLayerAdd0 /
/// FwpmFilterAdd0 / FwpmTransactionBegin0 / FwpmTransactionCommit0 / FwpmFilterDeleteById0 / FwpmEngineClose0</c>
/// 를 호출한다.
///
/// 행동:
/// <list type="bullet">
/// <item><see cref="StartAsync"/> 시 engine 핸들을 열고 provider/sublayer 를 등록한다.</item>
/// <item><see cref="AddDropFilterAsync"/> 는 최소 단일 drop 필터.</item>
/// <item><see cref="InstallFromBuilder"/> 는 <see cref="AlvaTo.Service.Guards.Network.WfpFilterBuilder"/> 가 생성한
///   <see cref="WfpFilterSpec"/> 배열을 트랜잭션으로 일괄 적용한다.</item>
/// <item><see cref="StopAsync"/>/<see cref="Dispose"/> 는 해당 sublayer filter만 삭제하고 엔진을 닫는다.</item>
/// </list>
///
/// 관리자 권한 부재 시(예: 개발 환경 비관리자 모드) <c>FwpmEngineOpen0</c> 가 실패를 리턴한다.
/// 이 경우 Guard 는 no-op 로 degrade 되며 경고 로그만 남기고 호스트는 계속 돌아간다.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class Win32WfpNetworkGuard : IWfpEngine, IDisposable, IModeAwareGuard, IStrictModeGuard, Microsoft.Extensions.Hosting.IHostedService
{
    /// <summary>프로바이더 서비스 GUID. 로깅/분석 편의용 상수.</summary>
    public static readonly Guid ProviderKey = new("7A8F2E1C-9B4D-4A50-B8E1-F5A3C0D7E912");

    /// <summary>Sublayer GUID. provider 아래에 sublayer 가 반드시 필요하다.</summary>
    public static readonly Guid SublayerKey = new("7A8F2E1C-9B4D-4A50-B8E1-F5A3C0D7E913");


    /// <summary>Proctoring 인프라 도메인 — SSO/실시간 동기화/미디어/업로드.
    /// Allowlist 적용 시 정책의 허용 도메인과 함께 항상 조회·허용된다.</summary>
    public static readonly string[] ProctoringInfraDomains =
    {
        "alvato.example", "www.alvato.example",
        "student.alvato-com.example",
        "ktor.alvato.example", "student.alvato.example", "teacher.alvato.example",
        "api.alvato.example", "media.alvato.example",
        "dev-student.alvato.example", "dev-api.alvato.example", "dev-media.alvato.example",
        "test-student.alvato.example", "test-teacher.alvato.example", "test-api.alvato.example", "test-media.alvato.example",
    };

    /// <summary>
    /// 개발·점검 창구. 개발 도구가 FocusTime 잠금에 가로막히지 않도록 WFP 차단 목록에서 제외하는 기본 도메인.
    /// </summary>
    public static readonly string[] DevUnblockDomains = NetworkDevelopmentBypassPolicy.DefaultDomains;

    /// <summary>
    /// Scoped with ForContext to this class so every entry carries the guard's type as its source
    /// context.
    /// </summary>
    private readonly ILogger _logger;
    /// <summary>
    /// One-slot async gate held by every operation that touches WFP state, so an apply, start,
    /// stop, add or remove never overlap; InstallFromBuilder takes it with a blocking Wait.
    /// </summary>
    private readonly SemaphoreSlim _applyGate = new(1, 1);
    /// <summary>
    /// Guards _mode, _policyEngineRef, _debounceCts, _stopping and LastApplyTask, and also wraps
    /// each native install, clear and kill step. Monitor locks are reentrant, so
    /// QueueStartupCleanup can call QueueApply while holding it.
    /// </summary>
    private readonly object _modeLock = new();
    /// <summary>
    /// Incremented once per attempt that reaches ApplyModeCoreAsync, failed attempts included; read
    /// through ApplyCoreInvocationCount with Volatile.Read.
    /// </summary>
    private int _applyCoreCount;
    /// <summary>
    /// Set by InstallFromBuilderCore when a transaction begin, commit or body fails.
    /// ApplyModeCoreAsync reads it right after the call inside the same lock and turns it into an
    /// exception, so the debounced loop retries.
    /// </summary>
    private bool _installTxFailed;
    /// <summary>
    /// Token source of the newest queued apply; replacing it cancels the earlier request, so only
    /// the latest intent reaches the engine.
    /// </summary>
    private CancellationTokenSource? _debounceCts;
    /// <summary>
    /// Once true, QueueApply drops requests and InstallFromBuilder and AddDropFilterAsync do
    /// nothing; only StartEngineWithinGate sets it back to false.
    /// </summary>
    private bool _stopping;
    /// <summary>
    /// Created on the first non-Idle apply and then reused; it is invalidated before each install.
    /// </summary>
    private DnsHostCache? _dnsCache;
    /// <summary>
    /// Last requested mode; it starts as Idle so a startup cleanup before any request only empties
    /// the sublayer.
    /// </summary>
    private PolicyMode _mode = PolicyMode.Idle;
    /// <summary>
    /// Policy paired with _mode; it stays null until the first ApplyMode call.
    /// </summary>
    private PolicyEngine? _policyEngineRef;
    /// <summary>
    /// Zero means no open engine; EngineOpen reads this, and StopAsync zeroes it after closing.
    /// </summary>
    private IntPtr _engineHandle;
    /// <summary>
    /// Ids of filters this instance installed, with its own lock because it is updated both inside
    /// and outside _modeLock. Sublayer release enumerates WFP directly and does not rely on this
    /// set; the set is just cleared afterwards.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<ulong> _filterIds = new();
    /// <summary>
    /// When set, release goes through this session instead of the native one and StartAsync skips
    /// opening the engine, so CleanupAvailable is true without a handle.
    /// </summary>
    private readonly IWfpSublayerSession? _cleanupSessionOverride;
    public string GuardId => "WfpNetworkGuard";

    /// <summary>
    /// Constructor for hosted use; rejects a null logger before scoping it.
    /// </summary>
    public Win32WfpNetworkGuard(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<Win32WfpNetworkGuard>();
    }

    /// <summary>
    /// Internal constructor that injects the sublayer session used for release and verification.
    /// </summary>
    internal Win32WfpNetworkGuard(ILogger logger, IWfpSublayerSession cleanupSession) : this(logger)
    {
        _cleanupSessionOverride = cleanupSession;
    }

    /// <summary>
    /// 연결된 정책 엔진으로 Strict(Proctoring) 또는 Idle 모드를 적용한다. 정책 엔진이 아직 연결되지 않았으면
    /// 경고만 남기고 필터는 설치하지 않는다.
    /// </summary>
    public void ApplyStrictMode(bool strict)
    {
        // 하위 호환: Strict=true → Proctoring, false → Idle.
        PolicyEngine? engine;
        // Read under the lock because QueueApply writes this reference from other threads.
        lock (_modeLock) { engine = _policyEngineRef; }
        if (engine == null)
        {
            _logger.Warning("Win32WfpNetworkGuard.ApplyStrictMode({Strict}) — PolicyEngine 미연결, 실제 필터 설치는 skip", strict);
            return;
        }
        ApplyMode(strict ? PolicyMode.Proctoring : PolicyMode.Idle, engine);
    }

    /// <summary>
    /// A null policy fails here in the caller rather than later in the background task.
    /// </summary>
    public void ApplyMode(PolicyMode mode, PolicyEngine policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        QueueApply(mode, policy);
    }

    /// <summary>
    /// Records the intent and starts a new debounced task. Example: Proctoring is requested, then
    /// Idle 100 ms later; the first task is cancelled during its 250 ms delay, so only Idle is
    /// applied.
    /// </summary>
    private void QueueApply(PolicyMode mode, PolicyEngine policy)
    {
        lock (_modeLock)
        {
            // After StopAsync sets _stopping, requests are dropped and _mode keeps its old value.
            if (_stopping)
                return;
            _mode = mode;
            _policyEngineRef = policy;
            // Cancel comes before Dispose so the running task sees cancellation through the token
            // it already holds.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = new CancellationTokenSource();
            // The async method runs synchronously up to its first await (the delay), so the task
            // is stored before any WFP work starts.
            LastApplyTask = ApplyModeDebouncedAsync(mode, policy, _debounceCts.Token);
        }
    }

    /// <summary>원자 스트레스 테스트(ApplyModeCoreAsync) 호출 횟수(디바운스로 인한 최종 1회 검사용).</summary>
    internal int ApplyCoreInvocationCount => Volatile.Read(ref _applyCoreCount);

    /// <summary>마지막으로 적용된 PolicyMode(ApplyModeDebouncedAsync). 디바운스 단위테스트에 사용.</summary>
    internal PolicyMode? LastAppliedMode { get; private set; }

    /// <summary>짧은 플러터링(Strict↔Idle 반복) 동안 마지막 의도만 적용한다. 실패는 로그 후 재시도.</summary>
    private async Task ApplyModeDebouncedAsync(PolicyMode mode, PolicyEngine policy, CancellationToken ct)
    {
        // Waiting on the token lets a newer request or StopAsync cancel this one during the delay
        // without touching WFP.
        try { await Task.Delay(DebounceInterval, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        // Each pass takes the gate, so a retry cannot interleave with start, stop or another
        // apply.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _applyGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Checked again after acquiring the gate because a newer request may have
                    // cancelled this one while it waited.
                    ct.ThrowIfCancellationRequested();
                    // The counter and LastAppliedMode are updated before the core call, so they
                    // record attempts, not successes.
                    Interlocked.Increment(ref _applyCoreCount);
                    LastAppliedMode = mode;
                    await ApplyModeCoreAsync(mode, policy, ct).ConfigureAwait(false);
                    // The loop ends only after ApplyModeCoreAsync returns without throwing.
                    break;
                }
                finally { _applyGate.Release(); }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            // A rejected apply is retried once per second until it succeeds or a newer request cancels it.
            catch (Exception ex)
            {
                _logger.Error(ex, "WFP mode {Mode} apply not verified; retrying while this policy remains current.", mode);
            }
            // The one-second pause sits outside the gate, so other operations can run between
            // attempts.
            try { await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
    }

    /// <summary>테스트 주입용: 실제 DNS 조회 대신 이 캐시를 사용(null=기본 캐시).</summary>
    public DnsHostCache? DnsCacheOverride { get; set; }

    /// <summary>
    /// Clears the sublayer, then for a non-Idle mode resolves domains and installs filters in one
    /// transaction, throwing on install failure so the caller retries. With no open engine and no
    /// injected session it logs and returns normally, which the caller counts as done.
    /// </summary>
    private async Task ApplyModeCoreAsync(PolicyMode mode, PolicyEngine policy, CancellationToken ct)
    {
        if (!CleanupAvailable)
        {
            _logger.Warning("Win32WfpNetworkGuard.ApplyMode({Mode}) — engine not open (admin 필요), 실 필터 미적용", mode);
            return;
        }

        // 1) 항상 먼저 teardown → 중복 적용 방지.
        lock (_modeLock) { ct.ThrowIfCancellationRequested(); ClearAndVerifyFilters(); }

        // ClearAndVerifyFilters in the lock above throws when removal cannot be verified, which
        // sends the caller into its retry loop. For Idle, that clear is the whole job and leaves
        // the sublayer empty.
        if (mode is PolicyMode.Idle)
        {
            _logger.Information("Win32WfpNetworkGuard.ApplyMode Idle — 모든 필터 제거 완료");
            return;
        }

        // Reached only after the clear, so a null policy leaves the sublayer empty and the retry
        // loop logs the exception.
        ArgumentNullException.ThrowIfNull(policy);

        // DNS 캐시(약 5분) 때문에, 운영 중 차단 필터와 TCP 강제 종료만으로는 YouTube/Naver 메타 CDN이
        // 수 분간 기존 캐시 IP로 계속 접속될 수 있다. 새 필터 설치 직전에 캐시를 비워 이번 적용에서
        // 현재 도메인 집합을 다시 조회하도록 한다.

        if (_dnsCache == null)
        {
            // The override is read only when the cache is first created; setting DnsCacheOverride
            // later does not affect this instance.
            _dnsCache = DnsCacheOverride ?? new DnsHostCache(_logger);
        }
        _dnsCache.Invalidate();

        // None (Idle or an unlisted mode) matches neither branch, so nothing is installed after
        // the clear.
        var kind = ResolveEnforcementKind(mode, policy);
        if (kind == WfpNetworkEnforcementKind.Blocklist)
        {
            var domains = policy.BlockedDomains;
            // An empty blocklist leaves the sublayer cleared, so this mode then blocks nothing.
            if (domains.Count == 0)
            {
                _logger.Information("Win32WfpNetworkGuard {Mode} blocklist — blocked domains 없음, 필터 설치 skip", mode);
                return;
            }

            _logger.Information(
                "Win32WfpNetworkGuard {Mode} blocklist — blocked domains 리스트 (count={Count}): {Domains}",
                mode, domains.Count, string.Join(", ", domains));

            // 차단 도메인을 DNS 캐시로 조회한다.
            var blockedIps = await _dnsCache.ResolveAllAsync(domains, ct).ConfigureAwait(false);

            // 개발·점검 창구는 항상 개방 — 해당 도메인이 조회된 IP는 필터 원천에서 제외한다.
            var devSafeDomains =
                NetworkDevelopmentBypassPolicy.ResolveDomains(reader: null);
            // An empty bypass list skips a DNS round trip.
            var devSafe = devSafeDomains.Length == 0
                ? Array.Empty<IPAddress>()
                : await _dnsCache.ResolveAllAsync(devSafeDomains, ct).ConfigureAwait(false);
            var devSafeSet = new HashSet<IPAddress>(devSafe);
            // An address shared with a bypass domain stays reachable even if a blocked domain also
            // resolves to it. Example: blocked domains resolve to {A, B, C} and bypass domains to
            // {B}; filteredIps is {A, C} and excluded is 1.
            var filteredIps = blockedIps.Where(ip => !devSafeSet.Contains(ip)).ToList();
            int excluded = blockedIps.Count - filteredIps.Count;

            // The builder gets only the remaining addresses; an empty list still goes through the
            // install with whatever specs it yields.
            var specs = WfpFilterBuilder.BuildFocusTimeBlocklist(filteredIps);
            int installed;
            // The cancellation check, the install and the flag read share one lock hold, so a
            // newer request cannot slip in and the flag is read before anything resets it.
            // Individual filters rejected inside a committed transaction do not set the flag; they
            // only lower the count.
            lock (_modeLock) { ct.ThrowIfCancellationRequested(); installed = InstallFromBuilderCore(specs); if (_installTxFailed) throw new InvalidOperationException("WFP filter transaction failed."); }
            _logger.Information(
                "Win32WfpNetworkGuard {Mode} blocklist — {Installed} 필터 설치 (blocked domains={Dom} → ips={Ip}, dev-safe 제외={Excl})",
                mode, installed, domains.Count, filteredIps.Count, excluded);

            // 기존 TCP 연결이 있으면 block filter 가 BLOCK 에도 세션이 유지되어 트래픽이 계속 나갈 수 있으니,
            // 차단 IP 로 향하는 모든 소켓을 강제 종료한다.
            int killed;
            int killedBrowser;
            // Sockets are killed after the filters commit, so reconnects from the closed sockets
            // meet the block filters. Cancellation is checked inside the lock so a superseded
            // apply does not kill connections.
            lock (_modeLock)
            {
                ct.ThrowIfCancellationRequested();
                // KillConnectionsTo targets sockets to the filtered addresses; the browser sweep
                // is not limited to those addresses.
                killed = TcpConnectionKiller.KillConnectionsTo(filteredIps, _logger);
                killedBrowser = TcpConnectionKiller.KillBrowserOutboundConnections(_logger);
            }
            if (killed > 0)
                _logger.Information("Win32WfpNetworkGuard FocusTime — 기존 TCP connection {Killed} 개 종료 (1차)", killed);
            if (killedBrowser > 0)
                _logger.Information("Win32WfpNetworkGuard FocusTime — 브라우저 process outbound 443 connection {Killed} 개 종료 (Chrome pool 강제 초기화)", killedBrowser);

            // Fire-and-forget 2차 sweep — Chrome HTTP/2 connection pool 이 1차 KILL 직후 새 연결을 만들 수
            // 있으므로 0.75초 후 한 번 더 ESTABLISHED 소켓을 훑어 남은 차단 IP 연결을 정리한다.
            _ = Task.Run(async () =>
            {
                // The sweep uses the apply's token, so a newer request or StopAsync within 750 ms
                // cancels it; that cancellation and any other failure are only logged at Debug.
                try
                {
                    await Task.Delay(750, ct).ConfigureAwait(false);
                    int killed2;
                    int killedBrowser2;
                    // Only _modeLock is taken, not the gate, so this can run while a later apply
                    // holds the gate; the token check inside skips it once that apply has
                    // superseded this one.
                    lock (_modeLock)
                    {
                        ct.ThrowIfCancellationRequested();
                        killed2 = TcpConnectionKiller.KillConnectionsTo(filteredIps, _logger);
                        killedBrowser2 = TcpConnectionKiller.KillBrowserOutboundConnections(_logger);
                    }
                    if (killed2 > 0 || killedBrowser2 > 0)
                        _logger.Information("Win32WfpNetworkGuard FocusTime — TCP connection 2차 sweep (ip-match={K1}, browser={K2})", killed2, killedBrowser2);
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "TCP 2차 sweep 실패 (무시 가능)");
                }
            }, ct);
        }
        else if (kind == WfpNetworkEnforcementKind.Allowlist)
        {
            // Allowlist — 정책의 허용 도메인과 Proctoring 인프라 도메인을 함께 조회해 허용한다.
            var domains = policy.AllowedDomains;
            // Concat is lazy and always appends the infrastructure domains, so even an empty
            // policy allowlist still permits those hosts.
            var resolveSet = domains.Concat(ProctoringInfraDomains);
            var allowedIps = await _dnsCache.ResolveAllAsync(resolveSet, ct).ConfigureAwait(false);

            var specs = WfpFilterBuilder.Build(allowedIps, Array.Empty<IPAddress>());
            int installed;
            // Same lock pattern and failure check as the blocklist branch, but this branch does
            // not kill existing connections after installing.
            lock (_modeLock) { ct.ThrowIfCancellationRequested(); installed = InstallFromBuilderCore(specs); if (_installTxFailed) throw new InvalidOperationException("WFP filter transaction failed."); }
            // The logged domain count adds both lists before resolution, so a domain present in
            // both is counted twice.
            _logger.Information(
                "Win32WfpNetworkGuard Proctoring — {Installed} 필터 설치 (allowed domains={Dom} → ips={Ip})",
                installed, domains.Count + ProctoringInfraDomains.Length, allowedIps.Count);
        }
    }

    /// <summary>
    /// Resolve only the current security posture. Idle is allow-all even if stale allowed domains remain.
    /// FocusTime uses the best-effort blocklist; Proctoring selects the resolved Allowlist/Blocklist
    /// variant before installing either set of filters.
    /// </summary>
    internal static WfpNetworkEnforcementKind ResolveEnforcementKind(PolicyMode mode, PolicyEngine policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // FocusTime maps to Blocklist whatever the policy says. Proctoring maps to Blocklist only
        // when ProctoringWebPolicyMode is Blocklist, and to Allowlist for any other value.
        return mode switch
        {
            PolicyMode.Idle => WfpNetworkEnforcementKind.None,
            PolicyMode.FocusTime => WfpNetworkEnforcementKind.Blocklist,
            PolicyMode.Proctoring => policy.ProctoringWebPolicyMode == ProctoringWebPolicyMode.Blocklist
                ? WfpNetworkEnforcementKind.Blocklist
                : WfpNetworkEnforcementKind.Allowlist,
            _ => WfpNetworkEnforcementKind.None
        };
    }

    /// <summary>
    /// Empties the sublayer on demand and returns only once removal is verified. It refuses unless
    /// stop has not begun and both the guard's queued mode and the policy's own mode are Idle. It
    /// does not cancel a queued apply; it only serializes with it through the gate.
    /// </summary>
    internal async Task ReleaseAndVerifyAsync(PolicyEngine policy, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(policy);
        if (!CleanupAvailable)
            throw new InvalidOperationException("WFP engine unavailable; release cannot be verified.");

        await _applyGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            lock (_modeLock)
            {
                ct.ThrowIfCancellationRequested();
                // Checked under _modeLock after taking the gate, so a concurrent ApplyMode cannot
                // change _mode between this check and the clear.
                if (_stopping || _mode != PolicyMode.Idle || policy.Mode != PolicyMode.Idle)
                    throw new InvalidOperationException("Network release requires the current policy to remain Idle.");
                ClearAndVerifyFilters();
            }
        }
        finally
        {
            _applyGate.Release();
        }
    }

    /// <summary>
    /// True with an open native handle or an injected session; every clear path checks it first.
    /// </summary>
    private bool CleanupAvailable => EngineOpen || _cleanupSessionOverride is not null;

    /// <summary>마지막으로 큐에 올린 모드 적용 작업 Task.</summary>
    public Task LastApplyTask { get; private set; } = Task.CompletedTask;

    /// <summary>적용 의도 디바운스 간격. 테스트는 짧게 조정 가능(기본 250ms).</summary>
    public TimeSpan DebounceInterval { get; set; } = TimeSpan.FromMilliseconds(250);

    // ------------------------------------------------------------------ 라이프사이클

    /// <summary>
    /// 엔진을 열고 provider/sublayer 를 등록한다. 관리자 권한이 없으면 경고만 남기고 no-op 로 degrade 된다.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        // Only the synchronous start runs inside the gate. The queued cleanup apply needs the gate
        // itself, so awaiting it while holding the gate would only run out the 3-second limit.
        await _applyGate.WaitAsync(ct).ConfigureAwait(false);
        Task startup;
        try { startup = StartEngineWithinGate(ct); }
        finally { _applyGate.Release(); }
        await startup.ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the engine once; a later call while already started just waits on the latest apply.
    /// Every failure path still sets IsStarted, so a second start does not retry the open.
    /// </summary>
    private Task StartEngineWithinGate(CancellationToken ct)
    {
        _logger.Information("Win32WfpNetworkGuard.StartAsync 진입");
        if (IsStarted)
            return AwaitStartupCleanupAsync(LastApplyTask, ct);
        // Clears the stop flag so applies are accepted again after an earlier StopAsync.
        lock (_modeLock) { _stopping = false; }

        // Test-only seam: already-opened engine.
        if (_cleanupSessionOverride is not null)
        {
            // With an injected session no native engine is opened; the startup cleanup runs
            // through that session.
            IsStarted = true;
            return QueueStartupCleanup(ct);
        }

        try
        {
            // With flags 0 the session is not dynamic, so filters added through it stay after the
            // handle closes until they are deleted. The sublayer clears at start and stop are what
            // remove them.
            var session = new FWPM_SESSION0
            {
                displayData = new FWPM_DISPLAY_DATA0
                {
                    name = "AlvaTo WFP",
                    description = "AlvaTo strict-mode outbound filter"
                },
                flags = 0,
                txnWaitTimeoutInMSec = 0,
            };

            // A null server name targets the local engine, and RPC_C_AUTHN_DEFAULT lets the system
            // pick authentication; on a non-zero result the handle is not used.
            uint hr = FwpmEngineOpen0(null, RPC_C_AUTHN_DEFAULT, IntPtr.Zero, ref session, out var handle);
            if (hr != 0)
            {
                _logger.Warning(
                    "FwpmEngineOpen0 failed (HRESULT=0x{Hr:X8}) — Win32WfpNetworkGuard becomes a no-op. " +
                    "Likely cause: non-elevated process (admin/LocalSystem required). Network filtering disabled.", hr);
                // Marked started with no handle, so EngineOpen stays false. Startup returns
                // without queuing cleanup, and later applies log and skip.
                IsStarted = true;
                return Task.CompletedTask;
            }

            _engineHandle = handle;
            _logger.Information("FwpmEngineOpen0 OK handle=0x{Handle:X}", handle.ToInt64());

            try
            {
                // Diagnostic only: logs the marshalled sizes next to the expected native sizes so
                // a layout mismatch shows up in the log.
                _logger.Information("WFP struct sizeof: FWPM_FILTER0={F0} (기대 200), FWP_VALUE0={V0} (기대 16), FWPM_FILTER_CONDITION0={C0} (기대 40), FWPM_ACTION0={A0} (기대 20), FWP_V4_ADDR_AND_MASK={V4} (기대 8)",
                    Marshal.SizeOf<FWPM_FILTER0>(),
                    Marshal.SizeOf<FWP_VALUE0>(),
                    Marshal.SizeOf<FWPM_FILTER_CONDITION0>(),
                    Marshal.SizeOf<FWPM_ACTION0>(),
                    Marshal.SizeOf<FWP_V4_ADDR_AND_MASK>());
            }
            catch (Exception sizeEx)
            {
                _logger.Warning(sizeEx, "Marshal.SizeOf 진단 호출 실패 (filter 설치는 계속 시도).");
            }

            // Registration errors are logged, not thrown. Filters reference SublayerKey, so a
            // missing sublayer makes each later FwpmFilterAdd0 fail on its own.
            TryAddProviderAndSublayer();
            IsStarted = true;
            _logger.Information("Win32WfpNetworkGuard opened. Provider={Provider}", ProviderKey);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Win32WfpNetworkGuard.StartAsync 예외 — 호스트는 계속 진행하되 NetworkGuard no-op.");
            IsStarted = true; // 재시작 시 중복 시도하지 않도록 상태는 관리.
        }

        // After an exception the handle may already be open, and in that case the cleanup is still
        // queued.
        return CleanupAvailable ? QueueStartupCleanup(ct) : Task.CompletedTask;
    }

    /// <summary>
    /// Re-queues the current mode so startup first removes sublayer filters left from an earlier
    /// run. If a non-Idle mode was requested before start, it is reinstalled. The caller holds the
    /// gate, and the returned wait is awaited only after the gate is released.
    /// </summary>
    private Task QueueStartupCleanup(CancellationToken ct)
    {
        lock (_modeLock)
        {
            // The policy reference may be null if nothing was requested yet; with _mode still Idle
            // the core returns before using it.
            QueueApply(_mode, _policyEngineRef!);
            return AwaitStartupCleanupAsync(LastApplyTask, ct);
        }
    }

    /// <summary>
    /// On timeout the cleanup task keeps running and retrying. Apply failures never reach here
    /// because ApplyModeDebouncedAsync catches them; only cancellation of ct propagates.
    /// </summary>
    private async Task AwaitStartupCleanupAsync(Task cleanup, CancellationToken ct)
    {
        try { await cleanup.WaitAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false); }
        catch (TimeoutException)
        {
            // Startup cannot block forever; the queued apply keeps retrying.
            _logger.Error("WFP startup cleanup is still unverified after 3 seconds; continuing startup with cleanup retries active.");
        }
    }

    /// <summary>
    /// 모든 필터를 제거하고 엔진을 닫는다. <see cref="IHostedService.StopAsync"/> 규약으로 호스트 서비스 종료 시 호출된다.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Marks stopping and cancels the queued apply under the lock, then waits for that apply to
        // finish. Under the gate it clears the sublayer, closes the engine and counts one
        // unregistration.
        Task pendingApply;
        lock (_modeLock)
        {
            _stopping = true;
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
            pendingApply = LastApplyTask;
        }
        // Wait for an in-flight apply to observe cancellation before releasing filters and closing the engine.
        await pendingApply.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Taken after the pending apply ends, so the clear cannot race with an install still in
        // progress.
        await _applyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // With an injected session the clear runs even though no native handle exists.
            if (CleanupAvailable)
            {
                // Release is retried up to two more times if it cannot be verified.
                for (int attempt = 0; ; attempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Only InvalidOperationException is retried, and only on attempts 0 and 1.
                    // Example: failures on attempts 0 and 1 log retries 1 and 2; a third failure
                    // throws out of StopAsync before the engine is closed and while IsStarted is
                    // still true.
                    try { ClearAndVerifyFilters(); break; }
                    catch (InvalidOperationException ex) when (attempt < 2)
                    {
                        _logger.Warning(ex, "WFP stop release not verified; retry {Attempt}.", attempt + 1);
                        await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            // The close runs only after the clear, since deleting filters needs the open handle.
            if (_engineHandle != IntPtr.Zero)
            {
                WfpSublayerCleanup.Check(FwpmEngineClose0(_engineHandle), "close engine");
                _engineHandle = IntPtr.Zero;
            }
            if (IsStarted)
            {
                // Counts each change from started to stopped; a repeated StopAsync does not
                // increment it.
                IsStarted = false;
                UnregisterCount++;
            }
        }
        finally { _applyGate.Release(); }
    }

    /// <summary>시그니처 호환 오버로드 — <see cref="CancellationToken.None"/> 으로 호출.</summary>
    public Task StopAsync() => StopAsync(CancellationToken.None);

    // ------------------------------------------------------------------ 필터 추가/삭제

    /// <summary>
    /// 최소 단일 drop 필터를 설치한다. 엔진이 열려 있으면 실제 <c>FwpmFilterAdd0</c> 을 시도하고,
    /// engine 이 닫힌 상태이거나 종료 중이면 null 을 반환한다.
    /// </summary>
    public async Task<long?> AddDropFilterAsync(IPAddress destination, int destinationPort, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(destination);

        await _applyGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            lock (_modeLock)
            {
                // An injected cleanup session does not count here: without a native handle nothing
                // is added.
                if (_stopping || !EngineOpen) return null;

                var spec = new WfpFilterSpec(
                    Action: WfpAction.Block,
                    Destination: destination,
                    PrefixLength: destination.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128,
                    RemotePort: destinationPort,
                    Protocol: WfpProtocol.Tcp,
                    Weight: WfpFilterBuilder.BlockWeight,
                    Description: $"alvato.drop.{destination}:{destinationPort}");

                var filterId = TryInstallFilter(spec);
                if (filterId.HasValue)
                {
                    lock (_filterIds) { _filterIds.Add(filterId.Value); }
                    // Ids above long.MaxValue come back negative; RemoveFilterAsync reverses the
                    // cast with unchecked.
                    return (long)filterId.Value;
                }
                return null;
            }
        }
        finally { _applyGate.Release(); }
    }

    /// <summary>단일 필터를 <c>FwpmFilterDeleteById0</c> 으로 제거한다. 엔진/핸들이 닫혀 있으면 no-op.</summary>
    public async Task RemoveFilterAsync(long filterId, CancellationToken ct)
    {
        // Deletes by id under the gate; with no native engine it returns without touching WFP.
        await _applyGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!EngineOpen) return;
            // Example: -1 becomes 0xFFFFFFFFFFFFFFFF, the same id AddDropFilterAsync cast to long.
            var id = unchecked((ulong)filterId);
            uint hr = FwpmFilterDeleteById0(_engineHandle, id);
            // FWP_E_FILTER_NOT_FOUND(0x80320003)은 id is already absent; any other code is verification failure.
            if (hr != 0x80320003u)
                WfpSublayerCleanup.Check(hr, "delete filter");
            // The id is dropped from the set also when WFP reported it already absent.
            lock (_filterIds) { _filterIds.Remove(id); }
        }
        finally { _applyGate.Release(); }
    }

    /// <summary>
    /// <see cref="WfpFilterBuilder"/> 이 만든 스펙 목록을 일괄 설치한다. 설치 성공한 필터 개수를 반환한다.
    /// </summary>
    public int InstallFromBuilder(IEnumerable<WfpFilterSpec> specs)
    {
        // Blocks the calling thread on the gate. SemaphoreSlim is not reentrant, so this must not
        // be called while the gate is already held.
        _applyGate.Wait();
        // During stop it returns 0 without touching WFP.
        try { lock (_modeLock) return _stopping ? 0 : InstallFromBuilderCore(specs); }
        finally { _applyGate.Release(); }
    }

    /// <summary>
    /// Runs all specs in one WFP transaction. A single rejected FwpmFilterAdd0 is skipped and only
    /// lowers the count; a failed begin or commit, or a throw, aborts the transaction, sets
    /// _installTxFailed and returns 0. Callers hold the gate and _modeLock.
    /// </summary>
    private int InstallFromBuilderCore(IEnumerable<WfpFilterSpec> specs)
    {
        ArgumentNullException.ThrowIfNull(specs);
        // Reset first so the flag reflects only this call; a closed engine returns 0 with the flag
        // left false.
        _installTxFailed = false;
        if (!EngineOpen) return 0;

        // Materialized once so the loop and the logged total see the same sequence.
        var list = specs.ToArray();
        int installed = 0;
        // 진단: 최소 구성으로 한 번 쏘고 HRESULT 확인 (OFF 가 기본, env ALVATO_WFP_DIAG=1)
        if (string.Equals(Environment.GetEnvironmentVariable("ALVATO_WFP_DIAG"), "1", StringComparison.Ordinal))
            TryDiagnosticMinimalFilter();
        // The diagnostic probes above run before this begin, each adding and deleting its own
        // filter.
        uint hrTx = FwpmTransactionBegin0(_engineHandle, flags: 0);
        if (hrTx != 0)
        {
            _logger.Warning("FwpmTransactionBegin0 failed 0x{Hr:X8}", hrTx);
            _installTxFailed = true;
            return 0;
        }
        try
        {
            foreach (var spec in list)
            {
                var filterId = TryInstallFilter(spec);
                if (filterId.HasValue)
                {
                    // Ids added inside the transaction stay in _filterIds even if the commit then
                    // fails; the next sublayer clear resets the set.
                    lock (_filterIds) { _filterIds.Add(filterId.Value); }
                    installed++;
                }
            }

            hrTx = FwpmTransactionCommit0(_engineHandle);
            if (hrTx != 0)
            {
                _logger.Warning("FwpmTransactionCommit0 failed 0x{Hr:X8}", hrTx);
                // The abort result is not checked; the failure is reported through the flag and
                // the 0 return.
                FwpmTransactionAbort0(_engineHandle);
                _installTxFailed = true;
                return 0;
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Win32WfpNetworkGuard.InstallFromBuilder threw; aborting transaction.");
            FwpmTransactionAbort0(_engineHandle);
            _installTxFailed = true;
            return 0;
        }

        // Example: 10 specs with 2 rejected logs 8/10 and returns 8.
        _logger.Information("Win32WfpNetworkGuard installed {Count}/{Total} filters.", installed, list.Length);
        return installed;
    }

    // ------------------------------------------------------------------ 내부 구현

    /// <summary>
    /// 단일 필터를 FwpmFilterAdd0 으로 설치한다. 성공 시 filterId, 실패 시 null.
    /// </summary>
    private ulong? TryInstallFilter(WfpFilterSpec spec)
    {
        // Builds the native filter and its condition array in unmanaged memory, calls
        // FwpmFilterAdd0, and frees every block in finally whatever the outcome. heapAllocs
        // collects the address-mask and weight blocks.
        var heapAllocs = new System.Collections.Generic.List<IntPtr>();
        IntPtr conditionsPtr = IntPtr.Zero;
        try
        {
            // 레이어 결정: IPv4/IPv6 모두 지원 (destination 에 따라).
            Guid layerKey;
            // A null Destination falls back to the IPv4 connect layer.
            if ((spec.Destination?.AddressFamily ?? System.Net.Sockets.AddressFamily.InterNetwork)
                == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                layerKey = FWPM_LAYER_ALE_AUTH_CONNECT_V4;
            }
            else
            {
                layerKey = FWPM_LAYER_ALE_AUTH_CONNECT_V6;
            }

            // --- 조건 조립: DestinationADDR(+mask), RemotePORT, Protocol 순서 ---
            var condList = new System.Collections.Generic.List<FWPM_FILTER_CONDITION0>();

            // With no destination or prefix 0 there is no address condition, so the filter matches
            // any remote address on that layer.
            if (spec.Destination != null && spec.PrefixLength > 0)
            {
                var addrCond = BuildAddrAndMaskCondition(spec.Destination, spec.PrefixLength, heapAllocs);
                condList.Add(addrCond);
            }

            // The port is cast to ushort, so values outside 0–65535 wrap; 65536 becomes 0.
            if (spec.RemotePort is { } remotePort)
            {
                condList.Add(new FWPM_FILTER_CONDITION0
                {
                    fieldKey = FWPM_CONDITION_IP_REMOTE_PORT,
                    matchType = FWP_MATCH_EQUAL,
                    conditionValue = new FWP_VALUE0 { type = FWP_UINT16, value = new FWP_VALUE0_UNION { uint16 = (ushort)remotePort } },
                });
            }

            // The numeric value of the WfpProtocol member is used directly as the IP protocol
            // number.
            if (spec.Protocol != WfpProtocol.Any)
            {
                condList.Add(new FWPM_FILTER_CONDITION0
                {
                    fieldKey = FWPM_CONDITION_IP_PROTOCOL,
                    matchType = FWP_MATCH_EQUAL,
                    conditionValue = new FWP_VALUE0 { type = FWP_UINT8, value = new FWP_VALUE0_UNION { uint8 = (byte)spec.Protocol } },
                });
            }

            // The native API expects one contiguous array, laid out at the marshalled stride.
            int condSize = Marshal.SizeOf<FWPM_FILTER_CONDITION0>();
            if (condList.Count > 0)
            {
                int total = condSize * condList.Count;
                conditionsPtr = Marshal.AllocHGlobal(total);
                // 조건 배열을 연속 메모리에 배치하고 FWPM_FILTER0.filterCondition 에 포인터로 전달한다.
                for (int i = 0; i < condList.Count; i++)
                {
                    var slot = IntPtr.Add(conditionsPtr, i * condSize);
                    // fDeleteOld is false because the memory comes fresh from AllocHGlobal and
                    // holds no previous structure.
                    Marshal.StructureToPtr(condList[i], slot, fDeleteOld: false);
                }
            }

            // weight uint64 값을 힙에 할당하여 포인터 전달 (FWP_VALUE0.UINT64 = pointer).
            var weightPtr = Marshal.AllocHGlobal(8);
            // In the native FWP_VALUE0 union the UINT64 member is a pointer, so the weight needs
            // its own 8-byte block.
            heapAllocs.Add(weightPtr);
            Marshal.WriteInt64(weightPtr, (long)spec.Weight);

            // A fresh key on every call means installing the same spec twice creates two distinct
            // filters.
            var filterKey = Guid.NewGuid();
            // providerKey is zero, so filters are tied to the guard only through subLayerKey,
            // which is what QueryOwnedFilterIds matches.
            var native = new FWPM_FILTER0
            {
                filterKey = filterKey,
                displayData = new FWPM_DISPLAY_DATA0 { name = spec.Description, description = spec.Description },
                providerKey = IntPtr.Zero,
                layerKey = layerKey,
                subLayerKey = SublayerKey,
                action = new FWPM_ACTION0 { type = spec.Action == WfpAction.Block ? FWP_ACTION_BLOCK : FWP_ACTION_PERMIT, },
                weight = new FWP_VALUE0 { type = FWP_UINT64, value = new FWP_VALUE0_UNION { uint64 = weightPtr } },
                numFilterConditions = (uint)condList.Count,
                filterCondition = conditionsPtr,
            };

            uint hr = FwpmFilterAdd0(_engineHandle, ref native, IntPtr.Zero, out ulong filterId);
            if (hr != 0)
            {
                _logger.Warning("FwpmFilterAdd0 {Desc} failed 0x{Hr:X8}", spec.Description, hr);
                return null;
            }

            return filterId;
        }
        catch (Exception ex)
        {
            // Any exception, such as NotSupportedException for an unsupported address family,
            // becomes a null result.
            _logger.Warning(ex, "Win32WfpNetworkGuard.TryInstallFilter {Desc} threw.", spec.Description);
            return null;
        }
        finally
        {
            if (conditionsPtr != IntPtr.Zero) Marshal.FreeHGlobal(conditionsPtr);
            foreach (var p in heapAllocs) Marshal.FreeHGlobal(p);
        }
    }

    /// <summary>
    /// FWPM_FILTER_CONDITION0 를 IPv4/IPv6 AddrAndMask 형태로 구성한다. 주소/마스크 구조체를 heapBlocks 에
    /// 할당하고 그 포인터를 conditionValue.value.byteBlob 에 쓴다.
    /// </summary>
    private static FWPM_FILTER_CONDITION0 BuildAddrAndMaskCondition(IPAddress destination, int prefixLength, System.Collections.Generic.List<IntPtr> heapBlocks)
    {
        // Shift counts on uint are masked to 5 bits in C#, so 1u << 32 would equal 1; that is why
        // 0 and 32 or more are handled separately. Example: prefix 24 gives 1u << 8 = 0x100, minus
        // 1 = 0xFF, inverted = 0xFFFFFF00.
        if (destination.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var bytes = destination.GetAddressBytes();
            if (bytes.Length != 4) throw new InvalidOperationException("IPv4 주소는 4바이트여야 한다.");
            uint addr =
                  System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes);

            uint mask = prefixLength switch
            {
                0 => 0u,
                >= 32 => 0xFFFFFFFFu,
                _ => ~((1u << (32 - prefixLength)) - 1u),
            };

            var native = new FWP_V4_ADDR_AND_MASK { addr = addr, mask = mask };
            int sz = Marshal.SizeOf<FWP_V4_ADDR_AND_MASK>();
            var ptr = Marshal.AllocHGlobal(sz);
            // The block is owned by the caller's list and freed after the native call.
            heapBlocks.Add(ptr);
            Marshal.StructureToPtr(native, ptr, false);

            return new FWPM_FILTER_CONDITION0
            {
                fieldKey = FWPM_CONDITION_IP_REMOTE_ADDRESS,
                matchType = FWP_MATCH_EQUAL,
                conditionValue = new FWP_VALUE0
                {
                    type = FWP_V4_ADDR_MASK,
                    value = new FWP_VALUE0_UNION { byteBlob = ptr },
                },
            };
        }

        // IPv6 carries a prefix length instead of a mask, clamped to 0–128; 200 becomes 128.
        if (destination.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            var bytes = destination.GetAddressBytes();
            if (bytes.Length != 16) throw new InvalidOperationException("IPv6 주소는 16바이트여야 한다.");

            var native = new FWP_V6_ADDR_AND_MASK
            {
                addr = new byte[16],
                prefixLength = (byte)Math.Clamp(prefixLength, 0, 128),
            };
            // The copy goes into the fixed 16-byte array that the ByValArray marshalling inlines.
            System.Array.Copy(bytes, 0, native.addr, 0, 16);

            int sz = Marshal.SizeOf<FWP_V6_ADDR_AND_MASK>();
            var ptr = Marshal.AllocHGlobal(sz);
            heapBlocks.Add(ptr);
            Marshal.StructureToPtr(native, ptr, false);

            return new FWPM_FILTER_CONDITION0
            {
                fieldKey = FWPM_CONDITION_IP_REMOTE_ADDRESS,
                matchType = FWP_MATCH_EQUAL,
                conditionValue = new FWP_VALUE0
                {
                    type = FWP_V6_ADDR_MASK,
                    value = new FWP_VALUE0_UNION { byteBlob = ptr },
                },
            };
        }

        // Any other family throws; TryInstallFilter turns this into a null result.
        throw new NotSupportedException($"지원하지 않는 AddressFamily: {destination.AddressFamily}");
    }

    /// <summary>
    /// 최소 필터 진단. 조건 없이/AddrMask만/port만/proto만 각각 시도하여
    /// FwpmFilterAdd0 의 실제 HRESULT 를 Information 으로 로그한다.
    /// </summary>
    private void TryDiagnosticMinimalFilter()
    {
        // D0: condition 0개
        TryDiagOne("DIAG-0 (no cond)", conds => { });

        // D1: addr+mask 만
        var diagAHeap = new System.Collections.Generic.List<IntPtr>();
        try
        {
            TryDiagOne("DIAG-A (addr+mask only)", conds =>
            {
                // The address-mask blocks go into diagAHeap and are freed only after TryDiagOne
                // has added and deleted the probe filter.
                var ac = BuildAddrAndMaskCondition(System.Net.IPAddress.Parse("8.8.8.8"), 32, diagAHeap);
                conds.Add(ac);
            });
        }
        finally
        {
            foreach (var p in diagAHeap) { if (p != IntPtr.Zero) Marshal.FreeHGlobal(p); }
        }

        // D2: port 만 (443)
        TryDiagOne("DIAG-B (port only)", conds =>
        {
            conds.Add(new FWPM_FILTER_CONDITION0
            {
                fieldKey = FWPM_CONDITION_IP_REMOTE_PORT,
                matchType = FWP_MATCH_EQUAL,
                conditionValue = new FWP_VALUE0 { type = FWP_UINT16, value = new FWP_VALUE0_UNION { uint16 = 443 } },
            });
        });

        // D3: protocol 만
        TryDiagOne("DIAG-C (protocol only)", conds =>
        {
            conds.Add(new FWPM_FILTER_CONDITION0
            {
                fieldKey = FWPM_CONDITION_IP_PROTOCOL,
                matchType = FWP_MATCH_EQUAL,
                conditionValue = new FWP_VALUE0 { type = FWP_UINT8, value = new FWP_VALUE0_UNION { uint8 = 6 } },
            });
        });
    }

    /// <summary>
    /// Adds a BLOCK filter on the IPv4 connect layer with UINT8 weight 10 and the given conditions,
    /// logs the HRESULT, and deletes the filter at once if it was added. Exceptions are logged,
    /// never thrown.
    /// </summary>
    private void TryDiagOne(string label, System.Action<System.Collections.Generic.List<FWPM_FILTER_CONDITION0>> populate)
    {
        IntPtr conditionsPtr = IntPtr.Zero;
        try
        {
            var list = new System.Collections.Generic.List<FWPM_FILTER_CONDITION0>();
            populate(list);

            if (list.Count > 0)
            {
                int sz = Marshal.SizeOf<FWPM_FILTER_CONDITION0>() * list.Count;
                conditionsPtr = Marshal.AllocHGlobal(sz);
                for (int i = 0; i < list.Count; i++)
                {
                    var slot = IntPtr.Add(conditionsPtr, i * Marshal.SizeOf<FWPM_FILTER_CONDITION0>());
                    Marshal.StructureToPtr(list[i], slot, false);
                }
            }

            var filter = new FWPM_FILTER0
            {
                filterKey = Guid.NewGuid(),
                displayData = new FWPM_DISPLAY_DATA0 { name = "alvato.diag." + label, description = label },
                providerKey = IntPtr.Zero,
                layerKey = FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                subLayerKey = SublayerKey,
                action = new FWPM_ACTION0 { type = FWP_ACTION_BLOCK },
                weight = new FWP_VALUE0 { type = FWP_UINT8, value = new FWP_VALUE0_UNION { uint8 = 10 } },
                numFilterConditions = (uint)list.Count,
                filterCondition = conditionsPtr,
            };

            uint hr = FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, out ulong id);
            _logger.Information("{Label} hr=0x{Hr:X8}", label, hr);
            // The delete result is ignored; a successful probe is removed right after it is
            // logged.
            if (hr == 0) FwpmFilterDeleteById0(_engineHandle, id);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "{Label} threw.", label);
        }
        finally
        {
            if (conditionsPtr != IntPtr.Zero) Marshal.FreeHGlobal(conditionsPtr);
        }
    }

    /// <summary>
    /// Registers the provider and the sublayer, treating FWP_E_ALREADY_EXISTS as success because a
    /// non-dynamic session leaves them in place across runs. The sublayer's providerKey is zero, so
    /// it is not linked to the provider.
    /// </summary>
    private void TryAddProviderAndSublayer()
    {
        try
        {
            var provider = new FWPM_PROVIDER0
            {
                providerKey = ProviderKey,
                displayData = new FWPM_DISPLAY_DATA0 { name = "AlvaTo", description = "AlvaTo lockdown filters" },
                flags = 0,
            };

            uint provHr = FwpmProviderAdd0(_engineHandle, ref provider, IntPtr.Zero);
            // 0 = NO_ERROR, 0x80320009 = FWP_E_ALREADY_EXISTS — 정상.
            if (provHr == 0) _logger.Information("FwpmProviderAdd0 OK provider={Provider}", ProviderKey);
            else if (provHr == 0x80320009u) _logger.Information("FwpmProviderAdd0 already exists (정상) provider={Provider}", ProviderKey);
            else _logger.Warning("FwpmProviderAdd0 failed 0x{Hr:X8} provider={Provider}", provHr, ProviderKey);

            // sublayer weight 는 0x8000 으로 둔다.
            var sublayer = new FWPM_SUBLAYER0
            {
                subLayerKey = SublayerKey,
                displayData = new FWPM_DISPLAY_DATA0 { name = "AlvaTo Sublayer", description = "AlvaTo strict-mode sublayer" },
                flags = 0,
                providerKey = IntPtr.Zero,
                weight = 0x8000,
            };

            uint subHr = FwpmSubLayerAdd0(_engineHandle, ref sublayer, IntPtr.Zero);
            if (subHr == 0) _logger.Information("FwpmSubLayerAdd0 OK sublayer={Sublayer}", SublayerKey);
            else if (subHr == 0x80320009u) _logger.Information("FwpmSubLayerAdd0 already exists (정상) sublayer={Sublayer}", SublayerKey);
            else _logger.Warning("FwpmSubLayerAdd0 failed 0x{Hr:X8} sublayer={Sublayer}", subHr, SublayerKey);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Win32WfpNetworkGuard provider/sublayer registration threw.");
        }
    }

    /// <summary>
    /// 우리 sublayer 의 필터를 모두 제거하고 0개가 되었는지 검증한다.
    /// </summary>
    private void ClearAndVerifyFilters()
    {
        // Callers hold the gate, and apply and release paths also hold _modeLock. Deletion and the
        // zero-count check are delegated to WfpSublayerCleanup with either the injected or the
        // native session.
        if (!CleanupAvailable)
            throw new InvalidOperationException("WFP engine closed during release.");
        int removed = WfpSublayerCleanup.ReleaseAndVerify(
            _cleanupSessionOverride ?? new NativeSublayerSession(this));
        // The local id set is cleared only after ReleaseAndVerify returns normally.
        lock (_filterIds) { _filterIds.Clear(); }
        _logger.Information("WFP sublayer release verified; removed {Count} filters.", removed);
    }

    /// <summary>
    /// Enumerates every filter in the engine without a template, in pages of 512, keeping ids whose
    /// subLayerKey matches. Example: 1100 filters give pages of 512, 512 and 76, and the short page
    /// ends the loop; with exactly 1024, a third call returning 0 ends it.
    /// </summary>
    private System.Collections.Generic.List<ulong> QueryOwnedFilterIds()
    {
        WfpSublayerCleanup.Check(
            FwpmFilterCreateEnumHandle0(_engineHandle, IntPtr.Zero, out var enumHandle),
            "create enumeration");
        try
        {
            var ids = new System.Collections.Generic.List<ulong>();
            while (true)
            {
                uint hr = FwpmFilterEnum0(_engineHandle, enumHandle, 512, out var entries, out var count);
                try
                {
                    WfpSublayerCleanup.Check(hr, "enumerate filters");
                    if (count == 0) return ids;
                    if (entries == IntPtr.Zero)
                        throw new InvalidOperationException("WFP enumeration returned no entries.");
                    for (uint i = 0; i < count; i++)
                    {
                        // entries is an array of pointers to FWPM_FILTER0, read at a pointer-size
                        // stride; the checked cast throws on overflow.
                        var itemPtr = Marshal.ReadIntPtr(entries, checked((int)(i * (uint)IntPtr.Size)));
                        if (itemPtr == IntPtr.Zero)
                            throw new InvalidOperationException("WFP enumeration returned a null filter.");
                        var filter = Marshal.PtrToStructure<FWPM_FILTER0>(itemPtr);
                        // Only this guard's sublayer is matched, so filters from other software on
                        // the same layers are never deleted.
                        if (filter.subLayerKey == SublayerKey) ids.Add(filter.filterId);
                    }
                    if (count < 512) return ids;
                }
                finally { if (entries != IntPtr.Zero) FwpmFreeMemory0(ref entries); }
            }
        }
        finally
        {
            // Runs even when enumeration throws, so the enumeration handle is always released.
            WfpSublayerCleanup.Check(FwpmFilterDestroyEnumHandle0(_engineHandle, enumHandle), "destroy enumeration");
        }
    }

    /// <summary>
    /// Adapter handing WfpSublayerCleanup the guard's native calls; each method reads _engineHandle
    /// at call time.
    /// </summary>
    private sealed class NativeSublayerSession : IWfpSublayerSession
    {
        private readonly Win32WfpNetworkGuard _owner;
        public NativeSublayerSession(Win32WfpNetworkGuard owner) => _owner = owner;
        public uint BeginTransaction() => FwpmTransactionBegin0(_owner._engineHandle, 0);
        public System.Collections.Generic.IReadOnlyList<ulong> QueryOwnedFilterIds() => _owner.QueryOwnedFilterIds();
        public uint DeleteFilter(ulong id) => FwpmFilterDeleteById0(_owner._engineHandle, id);
        public uint CommitTransaction() => FwpmTransactionCommit0(_owner._engineHandle);
        public uint AbortTransaction() => FwpmTransactionAbort0(_owner._engineHandle);
    }

    /// <summary>엔진이 열려 있는지(관리자 권한으로 열림). false 면 no-op 경로.</summary>
    public bool EngineOpen => _engineHandle != IntPtr.Zero;

    /// <summary>
    /// True after any start attempt, including one whose engine open failed.
    /// </summary>
    public bool IsStarted { get; private set; }
    public int UnregisterCount { get; private set; }

    /// <summary>
    /// Runs StopAsync synchronously and logs any exception instead of throwing; a later Dispose
    /// repeats the stop without opening anything or incrementing the count.
    /// </summary>
    public void Dispose()
    {
        try { StopAsync().GetAwaiter().GetResult(); }
        catch (Exception ex) { _logger.Warning(ex, "Win32WfpNetworkGuard Dispose caught exception."); }
    }

    // ------------------------------------------------------------------ P/Invoke

    // FWPM_PROVIDER0 / FWPM_SUBLAYER0 / FWPM_SESSION0 는 CharSet=Unicode 문자열 멤버를 쓰므로 Unicode 시그니처로 맞춘다.
    [DllImport("Fwpuclnt.dll", CharSet = CharSet.Unicode, EntryPoint = "FwpmEngineOpen0")]
    private static extern uint FwpmEngineOpen0(
        [MarshalAs(UnmanagedType.LPWStr)] string? serverName,
        uint authnService,
        IntPtr authIdentity,
        ref FWPM_SESSION0 session,
        out IntPtr engineHandle);

    /// <summary>
    /// Called only from StopAsync, after the sublayer clear.
    /// </summary>
    [DllImport("Fwpuclnt.dll", EntryPoint = "FwpmEngineClose0")]
    private static extern uint FwpmEngineClose0(IntPtr engineHandle);

    [DllImport("Fwpuclnt.dll", EntryPoint = "FwpmTransactionBegin0")]
    private static extern uint FwpmTransactionBegin0(IntPtr engineHandle, uint flags);

    [DllImport("Fwpuclnt.dll", EntryPoint = "FwpmTransactionCommit0")]
    private static extern uint FwpmTransactionCommit0(IntPtr engineHandle);

    [DllImport("Fwpuclnt.dll", EntryPoint = "FwpmTransactionAbort0")]
    private static extern uint FwpmTransactionAbort0(IntPtr engineHandle);

    [DllImport("Fwpuclnt.dll", CharSet = CharSet.Unicode, EntryPoint = "FwpmProviderAdd0")]
    private static extern uint FwpmProviderAdd0(IntPtr engineHandle, ref FWPM_PROVIDER0 provider, IntPtr sd);

    [DllImport("Fwpuclnt.dll", CharSet = CharSet.Unicode, EntryPoint = "FwpmSubLayerAdd0")]
    private static extern uint FwpmSubLayerAdd0(IntPtr engineHandle, ref FWPM_SUBLAYER0 subLayer, IntPtr sd);

    [DllImport("Fwpuclnt.dll", CharSet = CharSet.Unicode, EntryPoint = "FwpmFilterAdd0")]
    private static extern uint FwpmFilterAdd0(IntPtr engineHandle, ref FWPM_FILTER0 filter, IntPtr sd, out ulong id);

    /// <summary>
    /// Used by single removal, diagnostics and the native session; FWP_E_FILTER_NOT_FOUND is
    /// tolerated only in RemoveFilterAsync.
    /// </summary>
    [DllImport("Fwpuclnt.dll", EntryPoint = "FwpmFilterDeleteById0")]
    private static extern uint FwpmFilterDeleteById0(IntPtr engineHandle, ulong id);

    [DllImport("Fwpuclnt.dll", EntryPoint = "FwpmFilterCreateEnumHandle0")]
    private static extern uint FwpmFilterCreateEnumHandle0(
        IntPtr engineHandle, IntPtr template, out IntPtr enumHandle);

    /// <summary>
    /// Returns a native-allocated array of filter pointers that must be released with
    /// FwpmFreeMemory0.
    /// </summary>
    [DllImport("Fwpuclnt.dll", EntryPoint = "FwpmFilterEnum0")]
    private static extern uint FwpmFilterEnum0(
        IntPtr engineHandle, IntPtr enumHandle, uint count, out IntPtr entries, out uint returned);

    [DllImport("Fwpuclnt.dll", EntryPoint = "FwpmFilterDestroyEnumHandle0")]
    private static extern uint FwpmFilterDestroyEnumHandle0(IntPtr engineHandle, IntPtr enumHandle);

    /// <summary>
    /// ref matches the native pointer-to-pointer parameter; QueryOwnedFilterIds calls it once per
    /// page.
    /// </summary>
    [DllImport("Fwpuclnt.dll", EntryPoint = "FwpmFreeMemory0")]
    private static extern void FwpmFreeMemory0(ref IntPtr p);

    // ---------- RPC authn mode (rpcdce.h) ----------
    private const uint RPC_C_AUTHN_DEFAULT = 0xFFFFFFFF;

    // ---------- FWP_ACTION_TYPE (fwpmtypes.h) ----------
    private const uint FWP_ACTION_BLOCK = 0x00001001; // FWP_ACTION_FLAG_TERMINATING | BLOCK
    /// <summary>
    /// 0x1000 is the terminating flag, combined with action code 1 for block or 2 for permit.
    /// </summary>
    private const uint FWP_ACTION_PERMIT = 0x00001002; // FWP_ACTION_FLAG_TERMINATING | PERMIT

    // ---------- FWP_DATA_TYPE (fwptypes.h) ----------
    private const uint FWP_EMPTY = 0;
    private const uint FWP_UINT8 = 1;
    private const uint FWP_UINT16 = 2;
    private const uint FWP_UINT32 = 3;
    private const uint FWP_UINT64 = 4;
    /// <summary>
    /// The address-and-mask data types used by BuildAddrAndMaskCondition; the condition value then
    /// points to the matching struct.
    /// </summary>
    private const uint FWP_V4_ADDR_MASK = 256;
    private const uint FWP_V6_ADDR_MASK = 257;

    // ---------- FWP_MATCH_TYPE ----------
    private const uint FWP_MATCH_EQUAL = 0;

    // ---------- 구조체 (fwpmtypes.h / fwptypes.h) ----------

    /// <summary>FWP_VALUE0 - 필터 condition/weight 에 공통으로 사용하는 tagged-union 값.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FWP_VALUE0
    {
        public uint type; // FWP_DATA_TYPE
        public FWP_VALUE0_UNION value;
    }

    /// <summary>
    /// Every member sits at offset 0 to emulate the C union; the pointer-sized members make it 8
    /// bytes on 64-bit, giving FWP_VALUE0 the 16 bytes the startup log expects.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct FWP_VALUE0_UNION
    {
        [FieldOffset(0)] public byte uint8;        // FWP_UINT8 IP protocol
        [FieldOffset(0)] public ushort uint16;     // FWP_UINT16 remote port
        [FieldOffset(0)] public uint uint32;
        /// <summary>
        /// Pointer-typed because the native union passes UINT64 values by pointer.
        /// </summary>
        [FieldOffset(0)] public IntPtr uint64;
        [FieldOffset(0)] public IntPtr byteBlob;   // V4AddrMask/V6AddrMask 포인터
    }

    /// <summary>FWP_BYTE_BLOB - 크기 + 데이터 포인터.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FWP_BYTE_BLOB
    {
        public uint size;
        public IntPtr data;
    }

    /// <summary>FWP_V4_ADDR_MASK - 32비트 주소 + 32비트 마스크.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FWP_V4_ADDR_AND_MASK
    {
        public uint addr;
        public uint mask;
    }

    /// <summary>FWP_V6_ADDR_MASK - 128비트 주소 + 8비트 prefix.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FWP_V6_ADDR_AND_MASK
    {
        /// <summary>
        /// ByValArray of 16 inlines the address, and prefixLength follows it directly.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] addr;
        public byte prefixLength;
    }

    /// <summary>FWPM_FILTER_CONDITION0</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FWPM_FILTER_CONDITION0
    {
        public Guid fieldKey;
        public uint matchType;
        public FWP_VALUE0 conditionValue;
    }

    /// <summary>FWPM_ACTION0</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FWPM_ACTION0
    {
        public uint type;
        /// <summary>
        /// Occupies the native GUID union of the action; it is left empty for plain block and
        /// permit.
        /// </summary>
        public Guid filterType;
    }

    /// <summary>FWPM_FILTER0</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FWPM_FILTER0
    {
        public Guid filterKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public IntPtr providerKey;
        public FWP_BYTE_BLOB providerData;
        public Guid layerKey;
        public Guid subLayerKey;
        public FWP_VALUE0 weight;
        public uint numFilterConditions;
        public IntPtr filterCondition;
        public FWPM_ACTION0 action;
        /// <summary>
        /// Two ulongs fill the 16-byte native context union so the fields after it keep their
        /// offsets.
        /// </summary>
        public ulong contextUnionLo;
        public ulong contextUnionHi;
        public IntPtr reserved;
        /// <summary>
        /// Filled by the engine and read back by QueryOwnedFilterIds; ignored on add.
        /// </summary>
        public ulong filterId;
        public FWP_VALUE0 effectiveWeight;
    }

    /// <summary>FWPM_DISPLAY_DATA0</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FWPM_DISPLAY_DATA0
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string name;
        [MarshalAs(UnmanagedType.LPWStr)] public string description;
    }

    /// <summary>FWPM_SESSION0</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FWPM_SESSION0
    {
        public Guid sessionKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public uint txnWaitTimeoutInMSec;
        public uint processId;
        public IntPtr sid;
        public IntPtr username;
        /// <summary>
        /// Marshalled as a 4-byte Win32 BOOL to match the native field width.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool kernelMode;
    }

    /// <summary>FWPM_PROVIDER0</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FWPM_PROVIDER0
    {
        public Guid providerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public FWP_BYTE_BLOB providerData;
        [MarshalAs(UnmanagedType.LPWStr)] public string? serviceName;
    }

    /// <summary>FWPM_SUBLAYER0</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FWPM_SUBLAYER0
    {
        public Guid subLayerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public IntPtr providerKey;
        public FWP_BYTE_BLOB providerData;
        /// <summary>
        /// A 16-bit field, so the 0x8000 sublayer weight fits exactly.
        /// </summary>
        public ushort weight;
    }

    // ---------- WFP FWPM_LAYER_* GUIDs (fwpmu.h) ----------
    private static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    /// <summary>
    /// Used for any destination that is not IPv4.
    /// </summary>
    private static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");

    // ---------- WFP FWPM_CONDITION_* GUIDs ----------
    private static readonly Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    /// <summary>
    /// Paired with FWP_UINT16 values in TryInstallFilter and the port-only diagnostic.
    /// </summary>
    private static readonly Guid FWPM_CONDITION_IP_REMOTE_PORT = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");
    /// <summary>
    /// Paired with FWP_UINT8 values; the protocol-only diagnostic uses 6.
    /// </summary>
    private static readonly Guid FWPM_CONDITION_IP_PROTOCOL = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
}
