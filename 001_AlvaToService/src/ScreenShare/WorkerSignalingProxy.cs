/*
 * Relays Worker signaling commands that arrive over the pipe to the SFU, and sends each result, or
 * an error envelope, back to the Worker as a response with the same id. OnMessageAsync takes
 * command-kind envelopes whose method is in the allowlist, and hands send-binary-frame to
 * HandleSendBinaryFrameAsync. When a joined-session provider is supplied, GetPublicationAsync
 * binds each pipe connection to one JoinedMediaSession on get-rtp-capabilities. After that, every
 * relay is checked by ValidatePublication and serialized per socket by RelayOnPublicationAsync.
 * Without a provider, messages go through the shared IEmitAckChannel, and optional rejoin hooks
 * may enter a room before create-webrtc-transport.
 */
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Backend;
using Microsoft.Extensions.Hosting;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace AlvaTo.Service.ScreenShare;

/// <summary>
/// Worker 가 보낸 시그널링 RPC(get-rtp-capabilities / create-webrtc-transport /
/// connect-transport / produce 등)를 ack 와 함께 릴레이하여 response 를 Worker 로 돌려주고,
/// 그 결과(id/rtpParameters) 자체는 Service 가 파싱하지 않는다.
///
/// 와이어 흐름(응답 경로):
///   Worker → Service : RpcEnvelope(kind="command", method="create-webrtc-transport", id=X, params={...})
///   Service → Worker : RpcEnvelope(kind="response", id=X, method="create-webrtc-transport", result={<SFU 응답 객체>})
/// </summary>
public sealed class WorkerSignalingProxy
{
    // SFU(MediaBroker.BrokerEventHandlers)가 지원하는 클라이언트 이벤트.
    private static readonly HashSet<string> AllowedMethods = new(StringComparer.Ordinal)
    {
        "get-rtp-capabilities",
        "create-webrtc-transport",
        "connect-transport",
        "produce",
        "close-producer",
        "close-transport",
        // ack 를 기다리지 않는 단방향 신호.
        "screen-sharing-state",
    };

    /// <summary>
    /// Methods in this set are emitted without waiting for an SFU ack. Once the emit completes, the
    /// proxy builds the Worker's success response itself.
    /// </summary>
    private static readonly HashSet<string> NoAckMethods = new(StringComparer.Ordinal)
    {
        "screen-sharing-state",
    };

    /// <summary>
    /// Holds the session captured when a pipe connection was admitted. Later requests compare it
    /// with the provider's current session to detect that it was replaced.
    /// </summary>
    private sealed class Publication
    {
        public Publication(JoinedMediaSession session)
        {
            Session = session;
        }

        public JoinedMediaSession Session { get; }
    }

    private readonly WorkerPipeServer _pipe;
    private readonly IEmitAckChannel _channel;
    private readonly Func<CancellationToken, Task<bool>>? _forceRejoin; // create-webrtc-transport 직전 강제 rejoin hook
    private readonly Func<string, CancellationToken, Task<bool>>? _forceRejoinForRoom; // Sender/control room binding 전달
    private readonly Serilog.ILogger _logger;
    /// <summary>
    /// Room of the last successful rejoin before create-webrtc-transport. A repeat create for the
    /// same room skips the rejoin until get-rtp-capabilities clears this value.
    /// </summary>
    private string? _lastForceRejoinRoomId;
    private readonly Func<JoinedMediaSession>? _joinedSessionProvider;
    /// <summary>
    /// Keyed by the pipe's MessageConnectionIdentity object. Because the table holds its keys
    /// weakly, an entry lives only as long as that connection object.
    /// </summary>
    private readonly ConditionalWeakTable<object, Publication> _publications = new();
    /// <summary>
    /// One single-slot semaphore per SFU socket, created lazily, so that several publications
    /// sharing a socket still relay one at a time.
    /// </summary>
    private readonly ConditionalWeakTable<IMediaServerSocket, SemaphoreSlim> _socketRelayGates = new();
    /// <summary>
    /// Used both as the cancellation budget for each relay and as the ack wait passed to the emit
    /// calls.
    /// </summary>
    private static readonly TimeSpan RelayTimeout = TimeSpan.FromSeconds(4);
    private const string SendBinaryFrameMethod = "send-binary-frame"; // SFU frame relay

    public WorkerSignalingProxy(
        WorkerPipeServer pipe,
        IEmitAckChannel channel,
        Serilog.ILogger logger,
        Func<CancellationToken, Task<bool>>? forceRejoin = null, // 데스크톱 Service 가 create-webrtc-transport 직전 강제 rejoin 을 주입(루프 없으면 null)
        Func<string, CancellationToken, Task<bool>>? forceRejoinForRoom = null, // broker room 없는 Sender 의 create transport 직전 입실
        Func<JoinedMediaSession>? joinedSessionProvider = null)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(logger);
        _pipe = pipe;
        _channel = channel;
        _forceRejoin = forceRejoin;
        _forceRejoinForRoom = forceRejoinForRoom;
        _joinedSessionProvider = joinedSessionProvider;
        _logger = logger.ForContext<WorkerSignalingProxy>();
        // The handler is attached here, so relaying starts as soon as the proxy is constructed and
        // runs for every pipe message.
        _pipe.MessageReceived += OnMessageAsync;
    }

    private async Task OnMessageAsync(RpcEnvelope env)
    {
        if (env.Kind != "command")
        {
            return; // relay 는 command 만 처리(전달형)
        }
        // This check must come before the allowlist check, because send-binary-frame is not in
        // AllowedMethods and would otherwise be ignored.
        if (env.Method == SendBinaryFrameMethod)
        {
            await HandleSendBinaryFrameAsync(env).ConfigureAwait(false);
            return;
        }
        if (!AllowedMethods.Contains(env.Method))
        {
            _logger.Debug("WorkerSignalingProxy: 허용되지 않은 method {Method} — 무시", env.Method);
            return;
        }

        if (env.Method == "get-rtp-capabilities")
        {
            // Clearing this means the next create-webrtc-transport rejoins even if it names the
            // same room as before.
            _lastForceRejoinRoomId = null;
        }

        _logger.Information(
            "WorkerSignalingProxy relay Worker→SFU method={Method} id={Id}",
            env.Method,
            env.Id);

        try
        {
            // Returns null when no provider is configured. It throws InvalidOperationException
            // when the connection cannot be admitted, and the catch below reports that as
            // not_connected.
            Publication? publication = await GetPublicationAsync(env).ConfigureAwait(false);
            if (NoAckMethods.Contains(env.Method))
            {
                using var emitCts = new CancellationTokenSource(RelayTimeout);
                ValidatePublication(publication, env);
                if (publication is null)
                {
                    await _channel.EmitAsync(env.Method, env.Params, emitCts.Token).ConfigureAwait(false);
                }
                else
                {
                    await RelayOnPublicationAsync(
                        publication,
                        env,
                        async (socket, ct) =>
                        {
                            await socket.EmitAsync(env.Method, env.Params.GetRawText(), ct).ConfigureAwait(false);
                            return true;
                        },
                        emitCts.Token).ConfigureAwait(false);
                }

                // The SFU sends no ack for these methods, so the Worker's response carries a
                // locally built success flag.
                var noAckResponse = RpcEnvelopeExtensions.WithParams(
                    env.Id,
                    "response",
                    env.Method,
                    new { success = true },
                    RpcEnvelopeExtensions.CamelCaseOptions);
                await _pipe.SendAsync(noAckResponse, CancellationToken.None).ConfigureAwait(false);
                return;
            }

            // Runs only on the publication-less path; with a provider, the room was already joined
            // during get-rtp-capabilities.
            if (publication is null && env.Method == "create-webrtc-transport" && (_forceRejoin is not null || _forceRejoinForRoom is not null))
            {
                // 세션 소실 시 강제 rejoin 으로 재등록을 보장한다(Worker 측 transport 생성 전).
                string roomId = TryGetRoomId(env);
                // roomId can be null when params lack a string roomId, and two nulls compare
                // equal. Example: a first create for r1 rejoins and records r1; a second create
                // for r1 skips; a create for r2 rejoins again.
                if (!string.Equals(_lastForceRejoinRoomId, roomId, StringComparison.Ordinal))
                {
                    try
                    {
                        using var rejoinCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                        // The room-aware hook wins when both hooks are set. Otherwise the outer
                        // condition guarantees that _forceRejoin is non-null.
                        bool rejoined = _forceRejoinForRoom is null
                            ? await _forceRejoin!(rejoinCts.Token).ConfigureAwait(false)
                            : await _forceRejoinForRoom!(roomId, rejoinCts.Token).ConfigureAwait(false);
                        // A failed rejoin is not recorded, so the next create-webrtc-transport for
                        // that room tries again.
                        if (rejoined)
                        {
                            _lastForceRejoinRoomId = roomId;
                        }
                        _logger.Information("WorkerSignalingProxy: create-webrtc-transport 직전 rejoin={Rejoined} room={RoomId}", rejoined, roomId ?? "(unknown)");
                    }
                    catch (Exception rejoinEx)
                    {
                        // A failed or timed-out rejoin, with its 2 s budget, is only logged, and
                        // the relay below continues.
                        _logger.Warning(rejoinEx, "ForceRejoin 실패 — create-webrtc-transport 는 그대로 진행");
                    }
                }
                else
                {
                    _logger.Debug("WorkerSignalingProxy: create-webrtc-transport rejoin skip room={RoomId}", roomId ?? "(unknown)");
                }
            }

            using var timeoutCts = new CancellationTokenSource(RelayTimeout);
            ValidatePublication(publication, env);
            // The null-coalescing throw binds only to the publication branch. A null ack from the
            // socket therefore becomes a TimeoutException, which is reported as ack_timeout.
            JsonElement result = publication is null
                ? await _channel.EmitAckAsync(
                    env.Method,
                    env.Params,
                    RelayTimeout,
                    timeoutCts.Token).ConfigureAwait(false)
                : await RelayOnPublicationAsync(
                    publication,
                    env,
                    (socket, ct) => socket.EmitWithAckAsync(
                        env.Method,
                        env.Params.GetRawText(),
                        RelayTimeout,
                        ct),
                    timeoutCts.Token).ConfigureAwait(false)
                    ?? throw new TimeoutException("Media signaling acknowledgement missing");

            var response = RpcEnvelopeExtensions.WithParams(
                env.Id,
                "response",
                env.Method,
                result,
                RpcEnvelopeExtensions.CamelCaseOptions);
            // CancellationToken.None keeps the response from being cancelled by the relay timeout
            // source that has already served its purpose.
            await _pipe.SendAsync(response, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // ClassifyError maps exceptions to codes. An OperationCanceledException raised by the
            // 4 s timeout is not a TimeoutException, so it is reported as relay_failed.
            _logger.Warning(ex, "WorkerSignalingProxy relay 실패 method={Method} id={Id}", env.Method, env.Id);
            // 분류 코드와 메시지를 error envelope 로 Worker 에 전달한다.
            var errBody = new ErrorBody(Code: ClassifyError(ex), Message: ex.Message);
            var errResponse = RpcEnvelopeExtensions.WithParams(
                env.Id,
                "error",
                env.Method,
                errBody,
                RpcEnvelopeExtensions.CamelCaseOptions);
            // A failure to send the error envelope is only logged, so the event handler never
            // throws back into the pipe.
            try
            {
                await _pipe.SendAsync(errResponse, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception sendEx)
            {
                _logger.Debug(sendEx, "WorkerSignalingProxy: error envelope 전송 실패 id={Id}", env.Id);
            }
        }
    }

    // 예외 종류를 분류 코드로 바꾼다.
    private static string ClassifyError(Exception ex) => ex switch
    {
        TimeoutException => "ack_timeout",
        InvalidOperationException => "not_connected",
        _ => "relay_failed",
    };

    /// <summary>
    /// Serialized through CamelCaseOptions as the error payload, with the same id and method as the
    /// failed command.
    /// </summary>
    private sealed record ErrorBody(string Code, string Message);

    /// <summary>
    /// Worker 가 보낸 send-binary-frame(frameBase64)을 디코드해 SFU 로 바이너리 emit 하고,
    /// 성공 여부를 ack 로 Worker 에 돌려준다.
    /// </summary>
    private async Task HandleSendBinaryFrameAsync(RpcEnvelope env)
    {
        Publication? publication;
        string? frameBase64;
        try
        {
            // With a provider, this throws unless the connection already has a publication,
            // because only get-rtp-capabilities can create one. The Worker then receives success
            // false.
            publication = await GetPublicationAsync(env).ConfigureAwait(false);

            frameBase64 = null;
            // The frame is accepted only as a string property of object params; any other shape
            // leaves frameBase64 null.
            if (env.Params.ValueKind == JsonValueKind.Object
                && env.Params.TryGetProperty("frameBase64", out JsonElement fb)
                && fb.ValueKind == JsonValueKind.String)
            {
                frameBase64 = fb.GetString();
            }

            if (string.IsNullOrEmpty(frameBase64))
            {
                _logger.Debug("WorkerSignalingProxy: send-binary-frame frameBase64 없음 — drop id={Id}", env.Id);
                await SendBinaryAckAsync(env, success: false).ConfigureAwait(false);
                return;
            }

            // Invalid base64 throws FormatException, which reaches the catch and acks success
            // false.
            byte[] data = Convert.FromBase64String(frameBase64);
            using var emitCts = new CancellationTokenSource(RelayTimeout);
            // For binary frames ValidatePublication skips the room comparison, so these params
            // need no roomId.
            ValidatePublication(publication, env);
            if (publication is null)
            {
                await _channel.EmitBinaryAsync(SendBinaryFrameMethod, data, emitCts.Token).ConfigureAwait(false);
            }
            else
            {
                await RelayOnPublicationAsync(
                    publication,
                    env,
                    async (socket, ct) =>
                    {
                        await socket.EmitBinaryAsync(SendBinaryFrameMethod, data, ct).ConfigureAwait(false);
                        return true;
                    },
                    emitCts.Token).ConfigureAwait(false);
            }
            await SendBinaryAckAsync(env, success: true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "WorkerSignalingProxy: send-binary-frame relay 실패 id={Id}", env.Id);
            await SendBinaryAckAsync(env, success: false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// send-binary-frame 응답(always ack) — 실패/drop 시에도 data 에 {success:bool} 을 담아 보낸다.
    /// </summary>
    private async Task SendBinaryAckAsync(RpcEnvelope env, bool success)
    {
        // Send errors are swallowed, so the Worker may not receive an ack if the pipe itself
        // fails.
        try
        {
            var response = RpcEnvelopeExtensions.WithParams(
                env.Id,
                "response",
                env.Method,
                new { success },
                RpcEnvelopeExtensions.CamelCaseOptions);
            await _pipe.SendAsync(response, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "WorkerSignalingProxy: send-binary-frame ack 전송 실패 id={Id}", env.Id);
        }
    }

    /// <summary>
    /// Returns the publication for the current pipe connection, or creates one only for
    /// get-rtp-capabilities after confirming the requested room is joined.
    /// </summary>
    private async Task<Publication?> GetPublicationAsync(RpcEnvelope env)
    {
        // Without a provider, callers fall back to the shared channel.
        if (_joinedSessionProvider is null)
        {
            return null;
        }

        // The pipe owns both identity and Worker lifetime. A stale epoch or retired WE cannot reach SFU.
        object connection = _pipe.MessageConnectionIdentity
            ?? throw new InvalidOperationException("Worker publication has no originating connection");
        if (_publications.TryGetValue(connection, out Publication? existing))
        {
            // A cached publication is still revalidated, so a replaced session or a disconnected
            // socket fails here.
            ValidatePublication(existing, env);
            return existing;
        }
        if (!_pipe.IsMessageConnectionCurrent)
        {
            throw new InvalidOperationException("Worker publication belongs to a retired worker");
        }
        // Any other method arriving before admission is rejected. This makes get-rtp-capabilities
        // the required first call for each connection.
        if (env.Method != "get-rtp-capabilities")
        {
            throw new InvalidOperationException("Worker publication has not joined a media session");
        }

        string? roomId = TryGetRoomId(env);
        if (string.IsNullOrWhiteSpace(roomId))
        {
            throw new InvalidOperationException("Worker publication requires a room");
        }
        JoinedMediaSession? session = _joinedSessionProvider();
        // If the joined room differs from the requested one, a rejoin hook runs with a 2 s budget.
        // The provider is then read again, and the hook's bool result is ignored in favor of the
        // check below.
        if (session is null || !string.Equals(session.RoomId, roomId, StringComparison.Ordinal))
        {
            using var rejoinCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            if (_forceRejoinForRoom is not null)
            {
                _ = await _forceRejoinForRoom(roomId, rejoinCts.Token).ConfigureAwait(false);
            }
            else if (_forceRejoin is not null)
            {
                _ = await _forceRejoin(rejoinCts.Token).ConfigureAwait(false);
            }
            session = _joinedSessionProvider();
        }

        // The connection's currency is rechecked after the awaited rejoin, because the Worker may
        // have been retired in the meantime.
        if (!_pipe.IsMessageConnectionCurrent || session is null
            || !session.Socket.IsConnected || !string.Equals(session.RoomId, roomId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Worker publication has no current joined room");
        }
        var created = new Publication(session);
        // Add throws if a concurrent call already stored a publication for this connection, and
        // that exception reaches the caller's catch.
        _publications.Add(connection, created);
        ValidatePublication(created, env);
        return created;
    }

    private void ValidatePublication(Publication? publication, RpcEnvelope env)
    {
        if (publication is null)
        {
            return;
        }
        JoinedMediaSession session = publication.Session;
        // For every method except binary frames, params must name the session's room. A command
        // with no roomId gets null, which does not match, so it fails.
        if (!session.Socket.IsConnected
            || (env.Method != SendBinaryFrameMethod
                && !string.Equals(session.RoomId, TryGetRoomId(env), StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("Worker publication connection or room is no longer valid");
        }
        if (!_pipe.IsMessageConnectionCurrent)
        {
            throw new InvalidOperationException("Worker publication belongs to a retired worker");
        }
        JoinedMediaSession? current = _joinedSessionProvider?.Invoke();
        // A clear belongs to the retiring publisher. Its own socket close/cleanup is still a valid
        // owner transition; an independent queued request for the replacement admission must not be.
        bool isSharingClear = env.Method == "screen-sharing-state"
            && env.Params.TryGetProperty("isSharing", out JsonElement isSharing)
            && isSharing.ValueKind == JsonValueKind.False;
        // A sharing clear is refused when the current session uses the same socket but compares
        // unequal to this publication's session, meaning a newer admission on that socket.
        if (isSharingClear && current is not null && ReferenceEquals(current.Socket, session.Socket)
            && current != session)
        {
            throw new InvalidOperationException("A retired admission cannot clear the current sharing state");
        }

        // Close-producer, close-transport and a sharing clear may still run after the session is
        // replaced, so a retiring publisher can clean up. Every other method requires the
        // publication's session to be the current one.
        bool isRetiringPublisherCleanup = env.Method is "close-producer" or "close-transport" || isSharingClear;
        if (!isRetiringPublisherCleanup && current != session)
        {
            throw new InvalidOperationException("Worker publication belongs to a retired media session");
        }
    }

    private async Task<T> RelayOnPublicationAsync<T>(
        Publication publication,
        RpcEnvelope env,
        Func<IMediaServerSocket, CancellationToken, Task<T>> emit,
        CancellationToken ct)
    {
        // SFU expects ack order for one admitted connection. Multiple independent Worker commands
        // cannot share that socket concurrently; the publication round trip remains serialized.
        SemaphoreSlim gate = _socketRelayGates.GetValue(publication.Session.Socket, static _ => new SemaphoreSlim(1, 1));
        // Waiting uses the relay timeout token, so a request that stays queued past 4 s is
        // cancelled instead of reaching the socket.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Validation is repeated after acquiring the gate, because the session may have
            // changed while this request was queued.
            ValidatePublication(publication, env);
            return await emit(publication.Session.Socket, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns null when params are not an object, have no roomId, or hold a roomId that is not a
    /// string.
    /// </summary>
    private static string? TryGetRoomId(RpcEnvelope env)
    {
        if (env.Params.ValueKind != JsonValueKind.Object
            || !env.Params.TryGetProperty("roomId", out JsonElement roomId)
            || roomId.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return roomId.GetString();
    }
}
