/*
 * Polls the REST active-classroom endpoint on a background loop and keeps this client's
 * media-server room membership and policy mode in line with the answer. StartAsync runs
 * RunLoopAsync, which waits one interval and then calls TickAsync; ForceRejoinAsync and the
 * router's programconfig refresh callback enter the same paths from outside. TickAsync fetches the
 * classroom and broadcasts screen-lock changes, then decides leave, join or cleanup while holding
 * _membershipGate, and after releasing it applies a staged cleanup or a policy sync. Membership
 * (_membership, _membershipAuthority, _connectionEpoch) is also reset by the socket Disconnected
 * handler under _connectionStateGate. Every join re-checks token, socket, exam snapshot and
 * emergency recovery before and after the ack, so a change during the await discards the result.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using AlvaTo.Service.Auth;
using AlvaTo.Service.Backend.Models;
using AlvaTo.Service.Policy;

namespace AlvaTo.Service.Backend;

/// <summary>
/// C# 측 wire-up — focusTime 활성화/비활성화에 따라 mediaServer 의 classroom room 에
/// 자동 join/leave + Policy 자동 LOAD/UNLOAD.
///
/// 동작:
/// 1. 매 POLL_INTERVAL (3s) REST activeClassroom 조회
/// 2. response 에서 활성 room 을 해석
/// 3. 이전 상태와 diff:
///    - classroom 활성화 → ① JWT decode (clientId/userRole/schoolId 추출)
///                        ② `join-room` emit `{roomId, peerId, clientId, userRole, schoolId}`
///                        ③ `Policy.ReplacePrograms(programs)` + `ReplaceProgramconfigs(configs)`
///                           server-wide 단일 source — 클라이언트는 받기만 한다.
///    - classroom 비활성화 → `leave-room` emit
///                          Policy.UNLOAD
/// 4. LMS 미연결 (token null/expired) → tick skip — 다음 cycle 에서 재시도
///
/// 왜 polling 인가?
/// - socket.io disconnect 콜백은 LMS 끊김만 알리지 classroom slot 변화는 모름
/// - REST polling = signal 직접 source — 운영 단순성 우선
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ClassroomJoinCoordinator : IHostedService, IAsyncDisposable
{
    /// <summary>기본 polling 주기 — activeClassroom 의 힌트를 빠르게 감지해 LMS 트래픽 과부하 회피.
    /// 3s × 60 = 시간당 1200 호출 / client (운영 안정).</summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(3);

    /// <summary>join-room / leave-room ack 대기 기본 시간.</summary>
    public static readonly TimeSpan DefaultAckTimeout = TimeSpan.FromSeconds(3);

    private readonly MediaServerChannel _channel;
    private readonly IRestApiClient _rest;
    private readonly ITokenStore _tokens;
    private readonly PolicyEngine _policy;
    /// <summary>
    /// Optional; when present the constructor registers the programconfig refresh callback on it
    /// and TickAsync sends screen-lock changes through it.
    /// </summary>
    private readonly MediaServerInboundRouter? _inboundRouter;
    private readonly Serilog.ILogger _logger;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _ackTimeout;
    /// <summary>
    /// Optional exam context whose (Room, Peer, Generation) snapshot pins the room to join and is
    /// compared by value in every authority check.
    /// </summary>
    private readonly ProctoringMediaContext? _examMedia;
    /// <summary>
    /// Decides whether a socket is authenticated with a given token; defaults to
    /// channel.IsMediaSocketAuthenticatedWith.
    /// </summary>
    private readonly Func<IMediaServerSocket, string, bool> _socketAuthenticated;

    /// <summary>
    /// Created by StartAsync as a linked source, cancelled by StopAsync and disposed only in
    /// DisposeAsync.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Allows one membership change at a time across TickAsync and ForceRejoinAsync, so leave/join
    /// sequences never interleave.
    /// </summary>
    private readonly SemaphoreSlim _membershipGate = new(1, 1);
    /// <summary>
    /// Guards the tracked socket and its event subscription, the connection epoch, and the final
    /// publish step in JoinAndPublishAsync.
    /// </summary>
    private readonly object _connectionStateGate = new();
    /// <summary>
    /// Bumped on every socket swap or disconnect; JoinAndPublishAsync captures it before emitting
    /// join-room and refuses to publish if it moved meanwhile.
    /// </summary>
    private long _connectionEpoch;
    /// <summary>
    /// The socket whose Disconnected event this instance is subscribed to; at most one socket is
    /// subscribed at a time.
    /// </summary>
    private IMediaServerSocket? _membershipSocket;
    /// <summary>
    /// The published session, or null when not joined; read without the gate by JoinedSession and
    /// ActiveClassroomInfo.
    /// </summary>
    private JoinedMediaSession? _membership;
    /// <summary>
    /// Ties the published session to the token and exam snapshot it was joined under; DisposeAsync
    /// clears it first.
    /// </summary>
    private MembershipAuthority? _membershipAuthority;
    /// <summary>
    /// Source of fresh generation numbers; a rejoin with an identical result keeps the previous
    /// generation instead.
    /// </summary>
    private long _membershipGeneration;
    /// <summary>
    /// Bumped by each tick that reaches a decision; a staged cleanup carries the value and is
    /// dropped if it changed before the cleanup applies.
    /// </summary>
    private long _policySnapshotVersion;
    /// <summary>
    /// Volatile because it is read by callers and completions that do not hold the gate.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Last screen-lock value sent to the router; starts false, so the first tick notifies only
    /// when the classroom reports locked.
    /// </summary>
    private bool _lastScreenLocked;

    private string? _joinedRoomId => _membership?.RoomId;

    internal string? JoinedRoomId => _joinedRoomId;

    public JoinedMediaSession? JoinedSession
    {
        get
        {
            // The session is returned only while nothing is disposed or in emergency recovery and
            // its socket is still connected and still the channel's current media socket.
            JoinedMediaSession? session = Volatile.Read(ref _membership);
            if (_disposed || _policy.IsEmergencyRecovery || session is null ||
                !session.Socket.IsConnected || !ReferenceEquals(session.Socket, _channel.MediaSocket))
            {
                return null;
            }

            return session;
        }
    }

    public async Task<bool> IsJoinedSessionAuthenticatedAsync(
        JoinedMediaSession session, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(session);

        // The caller's session must be the one paired with the current authority and must still be
        // published; otherwise it is reported as not authenticated without any I/O.
        MembershipAuthority? authority = Volatile.Read(ref _membershipAuthority);
        if (authority is null || authority.Session != session ||
            JoinedSession != session)
        {
            return false;
        }

        bool authenticated = await IsAuthorityCurrentAsync(
            session.Socket, authority.Token, authority.Exam, ct).ConfigureAwait(false);
        if (!authenticated)
        {
            // A stale completion is safe only if it cannot erase a replacement.
            Interlocked.CompareExchange(ref _membership, null, authority.Session);
            return false;
        }

        // The await above can let another join publish a new authority; true is returned only if
        // the same authority object and session are still current.
        MembershipAuthority? latest = Volatile.Read(ref _membershipAuthority);
        return ReferenceEquals(latest, authority) && JoinedSession == session;
    }

    public Task<bool> ForceRejoinAsync(CancellationToken ct) => ForceRejoinAsync(null, ct);

    /// <summary>
    /// Resolves the target room, then leaves any different room and joins under the gate. With a
    /// full exam snapshot the peer must equal this client and any requested room must equal the
    /// exam room; otherwise the active room comes from REST, and a requested room must match it.
    /// Example: roomId "A" with no exam context joins A directly without REST.
    /// </summary>
    public async Task<bool> ForceRejoinAsync(string? roomId, CancellationToken ct)
    {
        string? token = await _tokens.GetAsync(ct).ConfigureAwait(false);
        JwtIdentity? identity = JwtClaimsParser.GetIdentity(token);
        // A missing token or an unparsable JWT ends the call with false before any network access.
        if (token is null || identity is null)
        {
            return false;
        }

        (string Room, string Peer, long Generation)? exam = _examMedia?.GetSnapshot();
        string? targetRoomId = string.IsNullOrWhiteSpace(roomId) ? null : roomId;
        if (exam is { Room: not null, Peer: not null })
        {
            if (!string.Equals(exam.Value.Peer, identity.ClientId, StringComparison.Ordinal) ||
                (targetRoomId is not null &&
                    !string.Equals(targetRoomId, exam.Value.Room, StringComparison.Ordinal)))
            {
                return false;
            }

            targetRoomId = exam.Value.Room;
        }
        else if (targetRoomId is null || _examMedia is not null)
        {
            try
            {
                ActiveClassroomResponse? active = await _rest.GetActiveClassroomAsync(identity.ClientId, ct)
                    .ConfigureAwait(false);
                string? activeRoomId = ClassroomActiveRoomPolicy.Resolve(active).MediaRoomId;
                if (targetRoomId is not null &&
                    !string.Equals(targetRoomId, activeRoomId, StringComparison.Ordinal))
                {
                    return false;
                }

                targetRoomId = activeRoomId;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        if (string.IsNullOrWhiteSpace(targetRoomId))
        {
            return false;
        }

        await _membershipGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Refreshing first clears membership if the socket changed since the last join, so the
            // leave check below sees only state from this socket.
            IMediaServerSocket? socket = RefreshMembershipSocket();
            if (socket is null ||
                !await IsAuthorityCurrentAsync(socket, token, exam, ct).ConfigureAwait(false))
            {
                return false;
            }
            if (_joinedRoomId is not null &&
                !string.Equals(_joinedRoomId, targetRoomId, StringComparison.Ordinal))
            {
                await TryLeaveRoomAsync(socket, _joinedRoomId, ct).ConfigureAwait(false);
                _membership = null;
            }

            // If the same room is already joined, join-room is emitted again; JoinAndPublishAsync
            // then returns true without replacing the session when nothing changed.
            return await JoinAndPublishAsync(socket, targetRoomId, identity, token, exam, ct)
                .ConfigureAwait(false);
        }
        finally
        {
            _membershipGate.Release();
        }
    }

    public (string? RoomId, string? PeerId) ActiveClassroomInfo
    {
        get
        {
            // Unlike JoinedSession, this reads the field directly and does not check socket state,
            // emergency recovery or disposal.
            JoinedMediaSession? session = _membership;
            return (session?.RoomId, session?.PeerId);
        }
    }

    public ClassroomJoinCoordinator(
        MediaServerChannel channel,
        IRestApiClient rest,
        ITokenStore tokens,
        PolicyEngine policy,
        Serilog.ILogger logger,
        MediaServerInboundRouter? inboundRouter = null,
        TimeSpan? pollInterval = null,
        TimeSpan? ackTimeout = null,
        ProctoringMediaContext? examMedia = null,
        Func<IMediaServerSocket, string, bool>? socketAuthenticated = null)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(rest);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(logger);

        _channel = channel;
        _rest = rest;
        _tokens = tokens;
        _policy = policy;
        _inboundRouter = inboundRouter;
        _logger = logger.ForContext<ClassroomJoinCoordinator>();
        _pollInterval = pollInterval ?? DefaultPollInterval;
        _ackTimeout = ackTimeout ?? DefaultAckTimeout;
        _examMedia = examMedia;
        // Without an explicit predicate, socket authentication is checked by the channel itself.
        _socketAuthenticated = socketAuthenticated ?? channel.IsMediaSocketAuthenticatedWith;

        // mediaServer 의 `programconfig-refresh-requested` 를 LMS 명시 URL 로 GET 하는
        // 편법 대신, focusTimeApplied 시점에 이미 가진 LMS REST 토큰/엔드포인트 경로로 재조회한다.
        // router 는 mediaServer payload 의 LMS URL/Bearer 를 peer IPC 로 전파하지 않는다.
        if (_inboundRouter is not null)
        {
            // The router calls back into this instance with a group id; DisposeAsync removes the
            // handler only if it is still this one.
            _inboundRouter.ProgramconfigRefreshRequestedAsync = RefreshPolicyFromRestAsync;
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Throws after disposal; a second call while the loop is still running does nothing.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_loop is not null && !_loop.IsCompleted) return Task.CompletedTask;

        // Linking to the host token means either StopAsync or host cancellation stops the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _loop = Task.Run(() => RunLoopAsync(_cts.Token), _cts.Token);
        _logger.Information(
            "ClassroomJoinCoordinator 시작 (poll={Sec}s)", _pollInterval.TotalSeconds);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Nothing to stop if StartAsync never ran.
        if (_cts is null) return;
        try { await _cts.CancelAsync().ConfigureAwait(false); }
        catch (ObjectDisposedException) { /* concurrent dispose — silent */ }

        if (_loop is not null)
        {
            // Waits for the loop to finish its current tick; any exception from it is swallowed
            // during shutdown.
            try { await _loop.ConfigureAwait(false); }
            catch (Exception) { /* shutdown — silent */ }
        }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first tick runs one interval (3s by default) after
                // start.
                await Task.Delay(_pollInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                await TickAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's own token ends the loop; other cancellations
                // and errors fall through, are logged, and the next tick retries.
                break;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "ClassroomJoinCoordinator tick 예외");
            }
        }
    }

    internal async Task RefreshPolicyFromRestAsync(string? groupId, CancellationToken ct)
    {
        // An empty or whitespace group id is replaced by the policy group of the current active
        // classroom.
        string? targetGroupId = string.IsNullOrWhiteSpace(groupId)
            ? await ResolveActivePolicyGroupIdAsync(ct).ConfigureAwait(false)
            : groupId;
        // No group found means nothing to sync, so the current policy stays as is.
        if (string.IsNullOrWhiteSpace(targetGroupId))
        {
            return;
        }

        await SyncPolicyFromRestAsync(targetGroupId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the token is missing, the JWT yields no identity, the classroom has no
    /// policy group, or the lookup fails; only cancellation propagates.
    /// </summary>
    private async Task<string?> ResolveActivePolicyGroupIdAsync(CancellationToken ct)
    {
        string? token = await _tokens.GetAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        JwtIdentity? identity = JwtClaimsParser.GetIdentity(token);
        if (identity is null)
        {
            _logger.Debug("JWT identity parse failed; skipping programconfig refresh");
            return null;
        }

        try
        {
            ActiveClassroomResponse? active = await _rest.GetActiveClassroomAsync(identity.ClientId, ct)
                .ConfigureAwait(false);
            string? groupId = ClassroomActiveRoomPolicy.Resolve(active).PolicyGroupId;
            if (string.IsNullOrWhiteSpace(groupId))
            {
                _logger.Debug(
                    "programconfig refresh skipped; no active classroom group for client={ClientId}",
                    identity.ClientId);
                return null;
            }

            return groupId;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "active classroom lookup failed during programconfig refresh");
            return null;
        }
    }

    /// <summary>
    /// Reads a flag from an ack object with a lenient schema: JSON true/false, the integers 0 and
    /// 1, or a string accepted by TryGetStringBoolean. Example: "success": 2 falls to the default
    /// branch and returns false, so the ack counts as unsuccessful.
    /// </summary>
    private static bool TryGetBoolean(JsonElement root, string name, out bool value)
    {
        value = false;
        if (!TryGetProperty(root, name, out JsonElement element))
        {
            return false;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.True:
                value = true;
                return true;
            case JsonValueKind.False:
                value = false;
                return true;
            case JsonValueKind.Number when element.TryGetInt32(out int number) && number is 0 or 1:
                value = number == 1;
                return true;
            case JsonValueKind.String:
                return TryGetStringBoolean(element.GetString(), out value);
            default:
                return false;
        }
    }

    /// <summary>
    /// Trims first, so " True " parses; bool.TryParse ignores case, and "1"/"0" are the only other
    /// accepted spellings. Anything else, such as "yes", returns false.
    /// </summary>
    private static bool TryGetStringBoolean(string? raw, out bool value)
    {
        value = false;
        string? trimmed = raw?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return false;
        }
        if (bool.TryParse(trimmed, out value))
        {
            return true;
        }
        if (trimmed == "1")
        {
            value = true;
            return true;
        }
        if (trimmed == "0")
        {
            value = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// An exact-name match is tried first; otherwise the first property whose name matches ignoring
    /// case wins, so "Success" is accepted for "success". Non-object roots return false.
    /// </summary>
    private static bool TryGetProperty(JsonElement root, string name, out JsonElement value)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }
        if (root.TryGetProperty(name, out value))
        {
            return true;
        }

        foreach (JsonProperty property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    internal async Task TickAsync(CancellationToken ct)
    {
        // 1. LMS 인증 phase — 미로그인이면 join skip.
        string? token = await _tokens.GetAsync(ct).ConfigureAwait(false);
        // A null or malformed token yields a null identity, which later makes the tick change
        // nothing except a signed-out cleanup.
        JwtIdentity? identity = JwtClaimsParser.GetIdentity(token);
        ActiveClassroomResponse? active = null;
        // REST is only called when there is an identity and a connected media socket; otherwise
        // active stays null and the decision step below returns early.
        bool hasRestSnapshot = identity is not null && _channel.MediaSocket?.IsConnected == true;
        if (hasRestSnapshot)
        {
            try
            {
                active = await _rest.GetActiveClassroomAsync(identity!.ClientId, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "activeClassroom REST 실패 — tick skip");
                // A REST failure ends the tick before the gate, leaving membership and policy
                // untouched until the next tick.
                return;
            }
        }

        // A missing classroom counts as unlocked.
        bool currentScreenLocked = active?.Classroom?.ScreenLocked == true;
        // The token is read again after the REST await; the broadcast goes out only if it is
        // unchanged and the lock state differs from the last value sent.
        if (hasRestSnapshot && !_disposed && !_policy.IsEmergencyRecovery &&
            string.Equals(token, await _tokens.GetAsync(ct).ConfigureAwait(false), StringComparison.Ordinal) &&
            _lastScreenLocked != currentScreenLocked && _inboundRouter is not null)
        {
            try
            {
                await _inboundRouter.NotifyScreenLockFromRestAsync(currentScreenLocked).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "screenLock IPC broadcast 실패");
            }

            // Updated even if the broadcast threw, so a failed broadcast is retried only when the
            // lock state changes again.
            _lastScreenLocked = currentScreenLocked;
        }

        ClassroomActiveRoomResolution activeRoom = ClassroomActiveRoomPolicy.Resolve(active);
        // Decisions are made under the gate but the policy sync and cleanup run after it is
        // released, since they await REST or the mode transition lease.
        bool syncPolicy = false;
        PolicyCleanup? cleanup = null;
        await _membershipGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_disposed) return;
            IMediaServerSocket? socket = RefreshMembershipSocket();
            // Read again after waiting for the gate, because the token can change while another
            // membership change holds it.
            string? currentToken = await _tokens.GetAsync(ct).ConfigureAwait(false);
            // Signed out: membership is dropped locally without emitting leave-room, and a reset
            // to Idle is staged only when SignedOutPolicyResetPolicy allows it for the current
            // mode.
            if (string.IsNullOrWhiteSpace(currentToken))
            {
                _membership = null;
                _policySnapshotVersion++;
                if (!SignedOutPolicyResetPolicy.ShouldResetToIdle(_policy.Mode, false))
                {
                    return;
                }

                cleanup = StagePolicyCleanup("auth.token.cleared", currentToken);
                return;
            }
            // If the token changed since the REST call, or the snapshot or socket is missing, this
            // tick makes no membership change.
            if (!string.Equals(token, currentToken, StringComparison.Ordinal) ||
                identity is null || !hasRestSnapshot || socket?.IsConnected != true)
            {
                return;
            }

            // Marks any cleanup staged by an earlier tick and not yet applied as outdated.
            _policySnapshotVersion++;

            (string Room, string Peer, long Generation)? exam = _examMedia?.GetSnapshot();
            // Keeps the exam room when not in emergency recovery and the exam snapshot's room and
            // peer are exactly the joined room and peer and the peer is this client.
            bool preserveExamRoom = !_policy.IsEmergencyRecovery && exam is
            { Room: not null, Peer: not null } &&
                string.Equals(exam.Value.Room, _membership?.RoomId, StringComparison.Ordinal) &&
                string.Equals(exam.Value.Peer, _membership?.PeerId, StringComparison.Ordinal) &&
                string.Equals(exam.Value.Peer, identity.ClientId, StringComparison.Ordinal);

            // PIPA policy gate. focusTime must still release an active teacher session;
            // otherwise stale monitoring capture/blocking remains active after the class ends.
            if (_policy.IsEmergencyRecovery || string.IsNullOrWhiteSpace(activeRoom.MediaRoomId))
            {
                // Captured before the leave below clears it, so the cleanup decision still knows a
                // room was held.
                bool hadMembership = _membership is not null;
                if (_joinedRoomId is not null && !preserveExamRoom)
                {
                    await TryLeaveRoomAsync(socket, _joinedRoomId, ct).ConfigureAwait(false);
                    _membership = null;
                }
                // A cleanup is staged if a non-exam room was dropped or the mode is still
                // FocusTime; Idle with no membership simply returns.
                if ((hadMembership && !preserveExamRoom) ||
                    _policy.Mode == PolicyMode.FocusTime)
                {
                    cleanup = StagePolicyCleanup("rest.sync.no-active-classroom", currentToken);
                    return;
                }
                return;
            }
            // Already in the active room as this client, or held in the exam room: no join is
            // emitted, only the policy is refreshed.
            if (preserveExamRoom ||
                (string.Equals(_joinedRoomId, activeRoom.MediaRoomId, StringComparison.Ordinal) &&
                    string.Equals(_membership?.PeerId, identity.ClientId, StringComparison.Ordinal)))
            {
                syncPolicy = true;
            }
            else
            {
                if (_joinedRoomId is not null)
                {
                    await TryLeaveRoomAsync(socket, _joinedRoomId, ct).ConfigureAwait(false);
                    _membership = null;
                }
                // Policy is synced only if the join was published; a failed or outdated join
                // leaves syncPolicy false and the next tick retries.
                syncPolicy = await JoinAndPublishAsync(socket, activeRoom.MediaRoomId, identity, token, exam, ct)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            // The gate is released before the cleanup so that its awaits do not block
            // ForceRejoinAsync; the returns inside the try still reach this cleanup.
            _membershipGate.Release();
            if (cleanup is not null)
            {
                await ApplyPolicyCleanupAsync(cleanup, ct).ConfigureAwait(false);
            }
        }

        if (syncPolicy)
        {
            await SyncPolicyFromRestAsync(activeRoom.PolicyGroupId, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Compares the channel's current socket with the tracked one; on a swap, a null socket or a
    /// disconnect it drops membership, bumps the epoch and moves the Disconnected subscription to
    /// the current socket.
    /// </summary>
    private IMediaServerSocket? RefreshMembershipSocket()
    {
        IMediaServerSocket? socket = _channel.MediaSocket;
        lock (_connectionStateGate)
        {
            if (!ReferenceEquals(socket, _membershipSocket) || socket is null || !socket.IsConnected)
            {
                _membership = null;
                _connectionEpoch++;
                if (_membershipSocket is not null)
                    _membershipSocket.Disconnected -= OnMembershipDisconnected;
                _membershipSocket = socket;
                // Unsubscribing before subscribing keeps a single handler even when the same
                // disconnected socket is re-tracked.
                if (socket is not null) socket.Disconnected += OnMembershipDisconnected;
            }
        }

        return socket;
    }

    private void OnMembershipDisconnected(object? sender, string reason)
    {
        lock (_connectionStateGate)
        {
            // Events from sockets no longer tracked are ignored so they cannot clear a membership
            // made on the new socket.
            if (ReferenceEquals(_membershipSocket, sender))
            {
                _connectionEpoch++;
                _membership = null;
            }
        }
    }

    /// <summary>
    /// Fetches the program master list and the group's programconfigs, converts them, and replaces
    /// both in the policy engine. A REST failure is logged before any replacement, leaving the
    /// previous policy in place; cancellation propagates.
    /// </summary>
    private async Task SyncPolicyFromRestAsync(string groupId, CancellationToken ct)
    {
        try
        {
            IReadOnlyList<ProgramResponse> programs = await _rest.GetProgramsAsync(ct).ConfigureAwait(false);
            IReadOnlyList<ProgramconfigResponse> configs = await _rest
                .GetProgramconfigsByGroupIdAsync(groupId, ct).ConfigureAwait(false);

            (IReadOnlyList<Policy.Program> domainPrograms, IReadOnlyList<Policy.Programconfig> domainConfigs) =
                ConvertToPolicyDomain(programs, configs);

            _policy.ReplacePrograms(domainPrograms);
            _policy.ReplaceProgramconfigs(domainConfigs);
            if (_policy.Mode != PolicyMode.Proctoring)
            {
                // A focus REST tick that raced with setExam must not clear proctor quarantine.
                _policy.SetMode(PolicyMode.FocusTime, "rest.sync.active-classroom");
            }
            _logger.Information(
                "ClassroomJoinCoordinator REST sync 완료 group={GroupId} programs={P} configs={C} blocked={B}",
                groupId, domainPrograms.Count, domainConfigs.Count,
                _policy.BlockedDomains.Count + _policy.BlockedProcesses.Count);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "REST policy sync 실패 group={GroupId}", groupId);
        }
    }

    /// <summary>LMS REST 응답 → 정책 도메인 변환.
    /// LMS Programconfig 스키마는 `program` ref 만 가지고 flat 한 domain/process 필드는 없음.
    /// 이 매핑은 Program 마스터 row 와 Programconfig row 를 FK 로 join 해 domain/process 를 채운다.</summary>
    internal static (IReadOnlyList<Policy.Program> programs, IReadOnlyList<Policy.Programconfig> configs)
        ConvertToPolicyDomain(
            IReadOnlyList<ProgramResponse> programs,
            IReadOnlyList<ProgramconfigResponse> configs)
    {
        // Program mongo _id (Guid) → (programId, name, domain, process) map
        var programMap = new Dictionary<Guid, (Guid Pid, string Name, string Domain, string Process)>();
        // Programs with a missing or non-Guid id are skipped in both the list and the map.
        List<Policy.Program> domainPrograms = new(programs.Count);

        foreach (ProgramResponse p in programs)
        {
            if (string.IsNullOrWhiteSpace(p.ProgramId) || !Guid.TryParse(p.ProgramId, out Guid pid)) continue;
            // The name falls back from Alias to KorName to EngName, then to an empty string.
            string name = p.Alias ?? p.KorName ?? p.EngName ?? string.Empty;
            string domain = p.Web ?? string.Empty;
            string process = p.Windows ?? string.Empty;
            // A repeated program id overwrites the map entry, so configs join to the last row,
            // while the list keeps every row.
            programMap[pid] = (pid, name, domain, process);
            domainPrograms.Add(new Policy.Program(pid, name, domain, process));
        }

        // Programconfig → program ref 으로 join
        List<Policy.Programconfig> domainConfigs = new(configs.Count);
        foreach (ProgramconfigResponse c in configs)
        {
            // Configs with an unparsable id or program ref, or whose program is not in the map,
            // are dropped without logging.
            if (string.IsNullOrWhiteSpace(c.ProgramconfigId) || !Guid.TryParse(c.ProgramconfigId, out Guid cid)) continue;
            if (string.IsNullOrWhiteSpace(c.ProgramId) || !Guid.TryParse(c.ProgramId, out Guid pid)) continue;
            if (!programMap.TryGetValue(pid, out var p)) continue;  // Program 마스터 missing — skip

            // The joined program's process comes before its domain in the constructor arguments.
            domainConfigs.Add(new Policy.Programconfig(cid, pid, p.Process, p.Domain, c.IsAllowed, c.DayMax));
        }

        return (domainPrograms, domainConfigs);
    }

    private async Task<bool> JoinAndPublishAsync(
        IMediaServerSocket socket,
        string roomId,
        JwtIdentity identity,
        string token,
        (string Room, string Peer, long Generation)? exam,
        CancellationToken ct)
    {
        // Checked before emitting so nothing is joined for a token, socket or exam snapshot that
        // is already outdated.
        if (!await IsAuthorityCurrentAsync(socket, token, exam, ct).ConfigureAwait(false))
        {
            return false;
        }

        JoinedMediaSession? previous = _membership;
        // Captured before the join so a disconnect or socket swap during the ack wait can be
        // detected when publishing.
        long connectionEpoch = Volatile.Read(ref _connectionEpoch);
        (bool ok, string? mediaClientId) join = await TryJoinRoomAsync(
            socket, roomId, identity, ct).ConfigureAwait(false);
        if (!join.ok)
        {
            // A failed join drops any previous session, including one in the same room, so the
            // next tick joins from scratch.
            _membership = null;
            return false;
        }
        if (!await IsAuthorityCurrentAsync(socket, token, exam, ct).ConfigureAwait(false))
        {
            // Authority changed while waiting for the ack; the room just joined is left again so
            // it is not held without a published session.
            await TryLeaveRoomAsync(socket, roomId, ct).ConfigureAwait(false);
            _membership = null;
            return false;
        }

        // True when the join repeats the published session exactly (same socket, room, peer, media
        // client id) under the same token and exam snapshot.
        bool isSameResult =
            previous is not null &&
            ReferenceEquals(previous.Socket, socket) &&
            string.Equals(previous.RoomId, roomId, StringComparison.Ordinal) &&
            string.Equals(previous.PeerId, identity.ClientId, StringComparison.Ordinal) &&
            string.Equals(previous.MediaClientId, join.mediaClientId, StringComparison.Ordinal) &&
            _membershipAuthority is { } current &&
            ReferenceEquals(current.Session, previous) &&
            string.Equals(current.Token, token, StringComparison.Ordinal) &&
            Nullable.Equals(current.Exam, exam);

        lock (_connectionStateGate)
        {
            // Under the lock, an epoch bumped by a disconnect or socket swap since the capture
            // means this join belongs to a dead connection and is not published.
            if (connectionEpoch != _connectionEpoch || !socket.IsConnected)
            {
                return false;
            }
            if (isSameResult && _membershipAuthority is { } latestAuthority &&
                ReferenceEquals(latestAuthority.Session, previous) &&
                string.Equals(latestAuthority.Token, token, StringComparison.Ordinal) &&
                Nullable.Equals(latestAuthority.Exam, exam))
            {
                return true; // move() and proctor rebind publish identical session snapshots.
            }

            // An identical result keeps its generation; any change takes the next counter value,
            // so readers can tell sessions apart.
            long generation = isSameResult
                ? previous!.Generation
                : ++_membershipGeneration;
            var session = new JoinedMediaSession(
                generation, socket, roomId, identity.ClientId, join.mediaClientId);
            // The authority is set before the session so a reader that sees the new session also
            // sees its authority.
            _membershipAuthority = new MembershipAuthority(session, token, exam);
            _membership = session;
            return true;
        }
    }

    private async Task<bool> IsAuthorityCurrentAsync(
        IMediaServerSocket socket, string token, (string Room, string Peer, long Generation)? exam,
        CancellationToken ct)
    {
        string? current = await _tokens.GetAsync(ct).ConfigureAwait(false);
        // All must hold: not disposed, not in emergency recovery, socket connected and still the
        // channel's current socket, authenticated with this token, token unchanged, and the exam
        // snapshot equal by value including its generation.
        return !_disposed && !_policy.IsEmergencyRecovery &&
               socket.IsConnected && ReferenceEquals(socket, _channel.MediaSocket) &&
               _socketAuthenticated(socket, token) && string.Equals(token, current, StringComparison.Ordinal) &&
               Nullable.Equals(exam, _examMedia?.GetSnapshot());
    }

    /// <summary>mediaServer 의 `join-room` handler 호출. callback 으로
    /// `{ success, error?, mediaClientId? }` 응답.</summary>
    private async Task<(bool ok, string? mediaClientId)> TryJoinRoomAsync(
        IMediaServerSocket socket,
        string roomId,
        JwtIdentity identity,
        CancellationToken ct)
    {
        // Both peerId and clientId carry the JWT client id.
        var data = new
        {
            roomId,
            peerId = identity.ClientId,
            clientId = identity.ClientId,
            userRole = identity.UserRole,
            schoolId = identity.SchoolId
        };

        string payloadJson = JsonSerializer.Serialize(data);
        // A null ack means no reply arrived within _ackTimeout, which is treated like a failed
        // join.
        JsonElement? ack = await socket.EmitWithAckAsync(
            "join-room", payloadJson, _ackTimeout, ct).ConfigureAwait(false);

        if (ack is null || ack.Value.ValueKind != JsonValueKind.Object)
        {
            _logger.Debug("join-room ack 누락 room={RoomId}", roomId);
            return (false, null);
        }

        JsonElement root = ack.Value;
        // A success field missing or not readable as a boolean counts as failure.
        bool success = TryGetBoolean(root, "success", out bool ackSuccess) && ackSuccess;
        if (!success)
        {
            // The error text is read only when it is a string under the exact name "error".
            string err = root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() ?? "(no error)" : "(no error)";
            _logger.Information(
                "join-room 실패 room={RoomId} error={Error} — 다음 tick 에서 재시도", roomId, err);
            return (false, null);
        }

        // mediaClientId is optional; a missing or non-string value publishes the session with
        // null.
        string? mediaClientId = root.TryGetProperty("mediaClientId", out var c) && c.ValueKind == JsonValueKind.String
            ? c.GetString() : null;
        return (true, mediaClientId);
    }

    /// <summary>
    /// Emits leave-room and ignores the ack content; any exception, cancellation included, is
    /// logged at debug and swallowed, so callers always go on to clear membership.
    /// </summary>
    private async Task TryLeaveRoomAsync(
        IMediaServerSocket socket,
        string roomId,
        CancellationToken ct)
    {
        try
        {
            string payloadJson = JsonSerializer.Serialize(new { roomId });
            await socket.EmitWithAckAsync(
                "leave-room", payloadJson, _ackTimeout, ct).ConfigureAwait(false);
            _logger.Debug("ClassroomJoinCoordinator left room={RoomId}", roomId);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "leave-room 실패 room={RoomId} (무시)", roomId);
        }
    }

    /// <summary>
    /// Runs once: the flag is set first so that authority checks and later ticks fail, then the
    /// authority, subscription and router callback are removed before the loop is stopped.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _membershipAuthority = null; // first close publication from later callers/completions
        if (_membershipSocket is not null) _membershipSocket.Disconnected -= OnMembershipDisconnected;

        // A delegate equals the registered one only if it targets this instance and method, so a
        // handler installed by another instance is left alone.
        if (_inboundRouter is not null &&
            Equals(_inboundRouter.ProgramconfigRefreshRequestedAsync,
                new Func<string, CancellationToken, Task>(RefreshPolicyFromRestAsync)))
        {
            _inboundRouter.ProgramconfigRefreshRequestedAsync = null;
        }

        try { await StopAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { _logger.Debug(ex, "ClassroomJoinCoordinator dispose 실패"); }

        // Disposed only after StopAsync has awaited the loop that uses its token.
        _cts?.Dispose();
    }

    /// <summary>
    /// Pairs a published session with the token and exam snapshot it was joined under; compared by
    /// reference in the join paths.
    /// </summary>
    private sealed record MembershipAuthority(
        JoinedMediaSession Session, string Token, (string Room, string Peer, long Generation)? Exam);

    /// <summary>
    /// Records the state a cleanup was staged under so ApplyPolicyCleanupAsync can discard it if
    /// anything moved in between.
    /// </summary>
    private sealed record PolicyCleanup(
        string Reason, string Token,
        (string Room, string Peer, long Generation)? Exam,
        JoinedMediaSession? Membership,
        long SnapshotVersion);

    /// <summary>
    /// Captures the exam snapshot, membership and snapshot version at staging time, while the gate
    /// is still held.
    /// </summary>
    private PolicyCleanup StagePolicyCleanup(string reason, string? token) =>
        new(reason, token!, _examMedia?.GetSnapshot(), _membership, _policySnapshotVersion);

    private async Task ApplyPolicyCleanupAsync(PolicyCleanup cleanup, CancellationToken ct)
    {
        using PolicyEngine.ModeTransitionLease? transition =
            await _policy.AcquireModeTransitionAsync(ct).ConfigureAwait(false);
        string? current = await _tokens.GetAsync(ct).ConfigureAwait(false);
        // The cleanup is dropped in Proctoring mode, during emergency recovery, after disposal, or
        // if the token, exam snapshot, membership or snapshot version differ from when it was
        // staged.
        if (_disposed || _policy.IsEmergencyRecovery || _policy.Mode == PolicyMode.Proctoring ||
            !string.Equals(current, cleanup.Token, StringComparison.Ordinal) ||
            !Nullable.Equals(cleanup.Exam, _examMedia?.GetSnapshot()) ||
            cleanup.Membership != _membership ||
            cleanup.SnapshotVersion != Volatile.Read(ref _policySnapshotVersion))
        {
            return;
        }
        // Sign-out cleanups ask the reset policy again with the current token state before
        // resetting.
        if (cleanup.Reason == "auth.token.cleared" &&
            !SignedOutPolicyResetPolicy.ShouldResetToIdle(_policy.Mode, !string.IsNullOrWhiteSpace(current)))
        {
            return;
        }
        // Only programconfigs are cleared; the program list is kept, and the mode goes to Idle
        // inside the held transition.
        _policy.ReplaceProgramconfigs([]);
        _policy.SetModeWithinTransition(PolicyMode.Idle, cleanup.Reason);
    }
}
