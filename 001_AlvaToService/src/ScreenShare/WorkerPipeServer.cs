using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using AlvaTo.Common.Ipc;
using Serilog;

namespace AlvaTo.Service.ScreenShare;

/// <summary>
/// Service 측 IPC 명령 채널.
///
/// 책임: <c>AlvaToScreenShareWorker</c> pipe 서버를 만들고 Worker 의 connect 를
/// 기다린 뒤, 1:1 양방향으로 command / response / event envelope 를 주고받는다.
///
/// 연결 수명:
/// - Worker 가 끊기면 해당 연결만 retire 하고, 호스팅 accept loop 가 새 pipe instance 를
///   하나 준비한다.
/// - pipe instance 는 <c>MaxNumberOfServerInstances=1</c> 로 한 번에 1개만 만든다.
/// - 송신은 <see cref="_connectionGate"/> 안에서 현재 <see cref="_connection"/> reference 를
///   캡처해 그 연결에 직접 쓴다. dispose/retire 후엔 <see cref="_connection"/>=null 이므로
///   <see cref="SendAsync"/> / <see cref="SendRequestAsync"/> 는 즉시 <see cref="InvalidOperationException"/>.
///
/// 흐름:
/// 1. StartAsync — 첫 NamedPipeServerStreamAcl.Create + WaitForConnectionAsync + read loop
/// 2. 연결 종료 시 StopAsync 시점까지 새 StreamAcl 인스턴스 Create 후 다시 대기
/// 3. Worker → Service: command envelope 도착 시 read loop 가 핸들러에 dispatch
/// 4. Service → Worker: <see cref="SendRequestAsync"/> 로 command 보내고 응답 await,
///    또는 <see cref="SendAsync"/> 로 fire-and-forget event/response 전송
/// 5. <see cref="RetireConnectionAsync"/> — 현재 연결을 회수해 pending 요청을 실패 처리하고
///    다음 Worker 가 새 pipe instance 로 접속할 수 있게 한다.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WorkerPipeServer : IWorkerControlChannel, Microsoft.Extensions.Hosting.IHostedService, IAsyncDisposable
{
    public const string DefaultPipeName = "AlvaToScreenShareWorker";

    /// <summary>
    /// Worker 가 먼저 보낸 command 에 대한 명시 reply channel identity. 같은 async
    /// 흐름의 이벤트/응답 송신은 글로벌 current 연결 대신 이 값을 우선 사용해, 오래된
    /// 명령 처리가 재연결 시점에 새 연결로 새는 것을 방지한다.
    /// </summary>
    public object? MessageConnectionIdentity => _replyConnection.Value;

    /// <summary>
    /// 현재 수신 메시지의 reply connection 이 아직 현재 연결인지 반환한다.
    /// 오래된 Worker pipe 메시지는 이 값으로 거른다.
    /// </summary>
    public bool IsMessageConnectionCurrent
    {
        get
        {
            lock (_connectionGate)
            {
                if (_disposed) return false;
                var replyConnection = _replyConnection.Value;
                // The reply connection is null outside a MessageReceived flow, so this is false
                // there.
                return replyConnection is { IsRetired: false } && ReferenceEquals(replyConnection, _connection);
            }
        }
    }

    /// <summary>Worker 가 보낸 command/event/response 가 도착하면 호출 — Worker→Service 분기.</summary>
    public event Func<RpcEnvelope, Task>? MessageReceived;

    public bool IsConnected
    {
        get
        {
            lock (_connectionGate)
            {
                var connection = _connection;
                // A connection can be current yet no longer connected if the Worker closed its end
                // before the read loop noticed.
                return connection is { IsRetired: false } && connection.Pipe.IsConnected;
            }
        }
    }

    private readonly string _pipeName;
    private readonly object _connectionGate = new();
    private readonly HashSet<Connection> _ownedConnections = [];
    private readonly AsyncLocal<Connection?> _replyConnection = new();
    private readonly ILogger _logger;

    private Connection? _connection;
    private bool _disposed;

    private Task? _listenLoop; // 단일 accept loop
    private CancellationTokenSource? _hostedStopCts;

    public WorkerPipeServer(ILogger logger, string? pipeName = null)
    {
        ArgumentNullException.ThrowIfNull(logger);

        _pipeName = pipeName ?? DefaultPipeName;
        _logger = logger.ForContext<WorkerPipeServer>();
    }

    /// <summary>
    /// 첫 Worker 연결을 기다린다 (테스트/명시 기동 흐름 전용). 라이브 운영 경로에서는
    /// <see cref="IHostedService.StartAsync"/> 가 백그라운드 accept loop 로 동작.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        lock (_connectionGate)
        {
            // The explicit start accepts a single Worker only and refuses if a connection is
            // already current.
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_connection is not null)
            {
                throw new InvalidOperationException("WorkerPipeServer: 이미 시작됨");
            }
        }

        await AcceptOnceAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Worker 가 연결되기를 기다리고 해당 연결의 read-loop background 를 시작한다.
    /// </summary>
    private async Task<Connection> AcceptOnceAsync(CancellationToken ct)
    {
        // 파이프 ACL 은 Windows 전용 — 그 외 OS 에서는 같은 설정의 ACL 없는 pipe 를 만든다.
        var pipe = !OperatingSystem.IsWindows()
            ? new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096)
            : NamedPipeServerStreamAcl.Create(
            _pipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 4096,
            outBufferSize: 4096,
            BuildAcl());

        try
        {
            // The pipe is disposed if waiting is cancelled or fails, so the name is free for the
            // next single-instance create.
            await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            pipe.Dispose();
            throw;
        }

        // Stop is linked to the accept token, so cancelling the hosted loop, or the caller token
        // given to StartAsync, also ends this connection's read loop.
        var connection = new Connection(pipe, ct);
        lock (_connectionGate)
        {
            // Disposal raced with the accept. The freshly connected pipe is closed and never
            // becomes current.
            if (_disposed)
            {
                pipe.Dispose();
                connection.Stop.Dispose();
                throw new ObjectDisposedException(nameof(WorkerPipeServer));
            }

            _connection = connection;
            _ownedConnections.Add(connection);
        }

        _logger.Information("WorkerPipeServer Worker 연결 수락 pipe={Pipe}", _pipeName);

        // 수신 루프는 background 로 돌린다. 종료 시 DisposeAsync 가 연결별 Completed 를
        // 제한 시간(2초) 동안 기다린다.
        _ = Task.Run(() => RunConnectionAsync(connection), CancellationToken.None);

        return connection;
    }

    private async Task AcceptAndServeAsync(CancellationToken ct)
    {
        var connection = await AcceptOnceAsync(ct).ConfigureAwait(false);
        try
        {
            // One accepted connection is served until it retires. Only then does the hosted loop
            // create the next pipe instance, since the pipe allows a single server instance.
            await connection.Retired.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            Retire(connection);
        }
    }

    /// <summary>현재 연결을 회수해 다음 Worker 스폰이 새 pipe 를 쓸 수 있게 만든다.</summary>
    public Task RetireConnectionAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Connection? connection;
        lock (_connectionGate)
        {
            connection = _connection;
        }

        if (connection is not null) Retire(connection);
        return Task.CompletedTask;
    }

    private void Retire(Connection connection)
    {
        lock (_connectionGate)
        {
            // Retirement happens once per connection. The flag is flipped under the gate, so only
            // the first caller cancels, disposes and fails the pending requests.
            if (connection.IsRetired) return;

            connection.IsRetired = true;
            if (ReferenceEquals(_connection, connection)) _connection = null;
        }

        // 연결을 수락했던 pipe 인스턴스는 폐기한다. 다음 연결은 새 pipe 인스턴스로 받는다.
        try { connection.Stop.Cancel(); }
        catch (Exception ex) { _logger.Debug(ex, "WorkerPipeServer: connection cancel 실패"); }
        try { connection.Pipe.Dispose(); }
        catch (Exception ex) { _logger.Debug(ex, "WorkerPipeServer: connection dispose 실패"); }

        // The pipe is already disposed here, so no reply can still arrive. TrySetException leaves
        // alone any waiter that its timeout or cancellation already completed.
        foreach (var pending in connection.Pending.Values)
        {
            pending.TrySetException(new InvalidOperationException("Worker 연결이 끊김 — pending 요청 취소"));
        }
        connection.Pending.Clear();
        connection.Retired.TrySetResult();
    }

    private Connection GetSendConnection(string kind)
    {
        lock (_connectionGate)
        {
            var connection = kind is RpcKind.Response or RpcKind.Error
                ? _replyConnection.Value ?? _connection
                : _connection;
            // Response and Error prefer the connection the triggering message arrived on, but that
            // connection must still be the current one. A handler that finishes after a reconnect
            // therefore fails here instead of replying on the new Worker's pipe.
            if (_disposed || connection is null || connection.IsRetired || !ReferenceEquals(connection, _connection) || !connection.Pipe.IsConnected)
                throw new InvalidOperationException("WorkerPipeServer: 연결되지 않음 (retired connection)");

            return connection;
        }
    }

    /// <inheritdoc />
    public Task SendAsync(RpcEnvelope envelope, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return SendOnConnectionAsync(GetSendConnection(envelope.Kind), envelope, ct);
    }

    private async Task SendOnConnectionAsync(Connection connection, RpcEnvelope envelope, CancellationToken ct)
    {
        using var sendStop = CancellationTokenSource.CreateLinkedTokenSource(ct, connection.StopToken);
        await connection.WriteLock.WaitAsync(sendStop.Token).ConfigureAwait(false);
        try
        {
            // 송신-only envelope(kind=event)는 read loop 를 타지 않으므로, 재연결 경합으로 이미 회수된
            // 연결에 쓰고 성공 반환하는 것을 막기 위해 쓰기 직전 현재성을 한 번 더 확인한다.
            lock (_connectionGate)
            {
                // The write lock may have been awaited across a reconnect, so the connection is
                // checked again under the gate before any byte goes out.
                if (connection.IsRetired || !ReferenceEquals(connection, _connection))
                    throw new InvalidOperationException("WorkerPipeServer: retired connection");
            }
            await PipeFrame.WriteAsync(connection.Pipe, envelope.ToUtf8Bytes(), sendStop.Token).ConfigureAwait(false);
        }
        finally
        {
            connection.WriteLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<RpcEnvelope> SendRequestAsync(RpcEnvelope envelope, TimeSpan timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        if (envelope.Kind != RpcKind.Command)
        {
            throw new ArgumentException("SendRequestAsync requires RpcKind.Command", nameof(envelope));
        }

        if (string.IsNullOrEmpty(envelope.Id))
        {
            throw new ArgumentException("Envelope.Id 가 비어있음", nameof(envelope));
        }

        var connection = GetSendConnection(envelope.Kind);

        var pending = new TaskCompletionSource<RpcEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the frame is written. Otherwise a fast reply could reach
        // the read loop first and be dispatched to MessageReceived as an unmatched message. A
        // duplicate id is rejected before anything is sent.
        if (!connection.Pending.TryAdd(envelope.Id, pending))
        {
            // 동일 id 충돌 — caller 측 버그
            throw new InvalidOperationException("중복된 request id: " + envelope.Id);
        }

        try
        {
            await SendOnConnectionAsync(connection, envelope, ct).ConfigureAwait(false);

            // 응답 대기 + timeout + 호출자 ct.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);

            // If ct is already cancelled, Register runs the callback at once and the await below
            // ends with cancellation.
            using var _ = timeoutCts.Token.Register(() =>
            {
                // 호출자 ct 가 원인이면 OperationCanceledException, 아니면 TimeoutException 으로 표준화.
                if (ct.IsCancellationRequested)
                {
                    pending.TrySetCanceled(ct);
                }
                else
                {
                    pending.TrySetException(new TimeoutException($"Worker command '{envelope.Method}' 이 {timeout} 안에 응답하지 않음"));
                }
            });

            return await pending.Task.ConfigureAwait(false);
        }
        finally
        {
            // The id is removed on every exit path, so a late reply for a timed-out request finds
            // no waiter.
            connection.Pending.TryRemove(envelope.Id, out _);
        }
    }

    private static PipeSecurity BuildAcl()
    {
        var acl = new PipeSecurity();

        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // Interactive users may read and write data and attributes but not change permissions or
        // ownership. SYSTEM and Administrators get full control, and no other identity is granted
        // access.
        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadData
                | PipeAccessRights.WriteData
                | PipeAccessRights.ReadExtendedAttributes
                | PipeAccessRights.WriteExtendedAttributes
                | PipeAccessRights.ReadAttributes
                | PipeAccessRights.WriteAttributes
                | PipeAccessRights.ReadPermissions
                | PipeAccessRights.Synchronize,
            AccessControlType.Allow));

        return acl;
    }

    /// <summary>
    /// Worker 가 예기치 않게 연결을 끊어도 pending 요청이 보존되지 않도록
    /// 읽기 루프는 1개의 pipe 연결에 국한된다.
    /// </summary>
    private async Task RunConnectionAsync(Connection connection)
    {
        try
        {
            try { await RunReadLoopAsync(connection).ConfigureAwait(false); }
            catch (Exception ex) { _logger.Warning(ex, "WorkerPipeServer: read loop 비정상 종료"); }
        }
        finally
        {
            Retire(connection);
            // If another caller won the Retire race, this waits for its cleanup to finish, so Stop
            // is not disposed while that caller is still cancelling it.
            await connection.Retired.Task.ConfigureAwait(false);
            connection.Stop.Dispose();
            lock (_connectionGate) _ownedConnections.Remove(connection);
            connection.Completed.TrySetResult();
        }
    }

    private async Task RunReadLoopAsync(Connection connection)
    {
        var ct = connection.StopToken;
        while (!ct.IsCancellationRequested)
        {
            byte[]? bytes;
            try
            {
                bytes = await PipeFrame.ReadAsync(connection.Pipe, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation, IO failure and disposal all end the loop quietly.
                // RunConnectionAsync then retires the connection.
                break;
            }
            catch (IOException ex)
            {
                _logger.Debug(ex, "WorkerPipeServer: read terminated");
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            if (bytes is null) break; // pipe 정상 종료

            RpcEnvelope envelope;
            try
            {
                envelope = bytes.AsSpan().FromUtf8Bytes();
            }
            catch (JsonException ex)
            {
                // A malformed frame is skipped and the connection stays open. Framing is handled
                // by PipeFrame, so the next read starts on the following frame.
                _logger.Warning(ex, "WorkerPipeServer: 잘못된 envelope — 무시");
                continue;
            }

            // response / error — pending 핸들러에 라우팅
            if (envelope.Kind is RpcKind.Response or RpcKind.Error &&
                connection.Pending.TryRemove(envelope.Id, out var waiter))
            {
                waiter.TrySetResult(envelope);
                continue;
            }

            // command / event — 핸들러에 dispatch. 복수 핸들러를 보존하도록 InvocationList 로
            // 모든 핸들러에 전달한다. 핸들러마다 try/catch 로 격리한다.
            var handler = MessageReceived;
            if (handler is not null)
            {
                // The reply connection is set only for the handlers' async flow and the previous
                // value is restored afterwards. Other flows keep sending on the current
                // connection.
                var previous = _replyConnection.Value;
                _replyConnection.Value = connection;
                try
                {
                    var tasks = handler.GetInvocationList()
                        .Cast<Func<RpcEnvelope, Task>>()
                        .Select(handler => InvokeHandlerAsync(handler, envelope))
                        .ToArray();
                    // The next frame is read only after every handler of this message finishes. A
                    // slow handler delays all later messages on this connection, including replies
                    // to pending requests.
                    await Task.WhenAll(tasks).ConfigureAwait(false);
                }
                finally
                {
                    _replyConnection.Value = previous;
                }
            }
        }
    }

    private async Task InvokeHandlerAsync(Func<RpcEnvelope, Task> handler, RpcEnvelope envelope)
    {
        try { await handler(envelope).ConfigureAwait(false); }
        catch (Exception ex) { _logger.Warning(ex, "WorkerPipeServer: MessageReceived 핸들러 실패 method={Method}", envelope.Method); }
    }


    public async ValueTask DisposeAsync()
    {
        Connection[] connections;
        lock (_connectionGate)
        {
            // A second call, including StopAsync after an explicit dispose, does nothing.
            if (_disposed) return;
            _disposed = true;
            // A snapshot is taken because RunConnectionAsync removes entries from the set while it
            // is being retired.
            connections = [.. _ownedConnections];
        }

        if (_hostedStopCts is not null) await _hostedStopCts.CancelAsync().ConfigureAwait(false);
        foreach (var connection in connections) Retire(connection);

        var completion = Task.WhenAll(connections.Select(static connection => connection.Completed.Task)
            .Append(_listenLoop ?? Task.CompletedTask));
        try
        {
            // Shutdown waits at most 2 seconds. Handlers still running afterwards can no longer
            // send, because every connection is retired.
            await completion.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.Debug("WorkerPipeServer: retired handlers still finishing; their connection ownership remains isolated");
        }

        _hostedStopCts?.Dispose();
    }

    // ---- IHostedService — accept loop ----

    /// <summary>
    /// Service 호스팅 시작 시 background accept loop 를 부팅한다.
    /// Worker 가 끊길 때마다 새 server pipe instance 로 다시 받는다.
    /// </summary>
    Task Microsoft.Extensions.Hosting.IHostedService.StartAsync(CancellationToken cancellationToken)
    {
        // Calling this after dispose throws. Calling it twice replaces the token source and loop
        // of the first call.
        ObjectDisposedException.ThrowIf(_disposed, this);
        _hostedStopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // DI 소유 WorkerPipeServer는 Worker 종료/재시작과 무관하게 항상 다음 접속을 받아야 한다.
        var ct = _hostedStopCts.Token;
        _listenLoop = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await AcceptAndServeAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Any failure in creating, waiting or serving is retried after 1 second until
                    // the host stops.
                    _logger.Warning(ex, "WorkerPipeServer: accept iteration 실패 — 1초 backoff 후 재시도");
                    try { await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }, CancellationToken.None);

        return Task.CompletedTask;
    }

    async Task Microsoft.Extensions.Hosting.IHostedService.StopAsync(CancellationToken cancellationToken)
    {
        await DisposeAsync().ConfigureAwait(false);
    }

    private sealed class Connection
    {
        public Connection(NamedPipeServerStream pipe, CancellationToken ct)
        {
            Pipe = pipe;
            Stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            StopToken = Stop.Token;
        }

        public NamedPipeServerStream Pipe { get; }
        public CancellationTokenSource Stop { get; }
        public CancellationToken StopToken { get; }
        public SemaphoreSlim WriteLock { get; } = new(1, 1);
        /// <summary>
        /// Request ids are matched case-sensitively.
        /// </summary>
        public ConcurrentDictionary<string, TaskCompletionSource<RpcEnvelope>> Pending { get; } = new(StringComparer.Ordinal);
        public TaskCompletionSource Retired { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Completed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool IsRetired { get; set; }
    }
}
