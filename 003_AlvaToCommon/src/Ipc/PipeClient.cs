/*
 * Named-pipe RPC client that connects to a local pipe, requires the server's first frame to be an
 * ipc.handshake event carrying a nonce, then reads an ipc.replay.begin…ipc.replay.end transaction
 * before it reports itself connected and starts one background read loop. Commands are written one
 * frame at a time under a semaphore and matched to replies by id through the _pending table, which
 * the read loop completes. Events go to copy-on-write subscriber lists, and a per-method cache of
 * the latest state events, guarded by _subscribersLock, is rebuilt from each replay and filtered
 * by mode and session for new subscribers. When the pipe ends, the read loop clears the nonce and
 * cache, fails waiting commands, and retries the connection every 100 ms until it succeeds or
 * DisposeAsync cancels it.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using Serilog;

namespace AlvaTo.Common.Ipc;

/// <summary>
/// Concrete named-pipe client. Wraps <see cref="NamedPipeClientStream"/>, performs the server-initiated handshake,
/// and reads responses/events on a background task. The handshake <c>nonce</c> is exposed via <see cref="HandshakeNonce"/>.
/// </summary>
public sealed class PipeClient : IPipeClient, IAsyncDisposable
{
    /// <summary>
    /// Used both to serialize outgoing params and to deserialize response payloads: camelCase
    /// property names, and null properties omitted when writing.
    /// </summary>
    private static readonly JsonSerializerOptions s_camelOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string _pipeName;
    private readonly ILogger? _logger;

    /// <summary>
    /// Lets only one frame be written at a time, so the bytes of concurrent callers' frames never
    /// interleave on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Waiting commands keyed by the id that SendCommandAsync generates; the read loop completes
    /// the entry whose id matches an incoming response or error.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<RpcEnvelope>> _pending =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Guards replacement of _subscribers and every access to _latestAuthoritativeEvents; observer
    /// callbacks made while replaying to a new subscriber also run under it.
    /// </summary>
    private readonly object _subscribersLock = new();
    /// <summary>
    /// Guards _stream, _connectStarted and _disposed, and the two publication steps in
    /// PublishOpenedConnection.
    /// </summary>
    private readonly object _connectionLock = new();
    /// <summary>
    /// Cancelled once, by DisposeAsync; its token stops the read loop and reconnect retries and
    /// fails commands still waiting for a response.
    /// </summary>
    private readonly CancellationTokenSource _shutdownCts = new();
    /// <summary>
    /// Latest replayable state event per method name, so a later event of the same method
    /// overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<string, RpcEnvelope> _latestAuthoritativeEvents = new(StringComparer.Ordinal);

    private NamedPipeClientStream? _stream;
    private Task? _readLoopTask;
    private string? _handshakeNonce;
    /// <summary>
    /// Incremented on each published connection; WriteFrameAsync compares it to detect a reconnect
    /// between queuing a frame and writing it.
    /// </summary>
    private long _connectionGeneration;
    /// <summary>
    /// Stored as an int so it can go through Volatile reads and writes; 1 means connected, 0 means
    /// not.
    /// </summary>
    private int _isConnected;
    /// <summary>
    /// Never modified after assignment: subscribe and unsubscribe build a new list and swap it in,
    /// so a captured reference can be iterated without holding the lock.
    /// </summary>
    private List<IObserver<RpcEnvelope>> _subscribers = new();
    /// <summary>
    /// Set by the first ConnectAsync and reset only if that attempt fails; reconnects after a
    /// dropped pipe are done by the read loop, not by calling ConnectAsync again.
    /// </summary>
    private bool _connectStarted;
    private bool _disposed;
    /// <summary>
    /// Holds the connectTimeout passed to ConnectAsync; each reconnect attempt reuses it for its
    /// connect, handshake and replay waits.
    /// </summary>
    private TimeSpan _reconnectTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Optional internal callbacks invoked at fixed points of connection publication, frame writing
    /// and replay dispatch; a null hook is skipped.
    /// </summary>
    internal Func<Task>? BeforeConnectionPublishAsync { get; set; }
    internal Func<Task>? BeforeWriteLockAsync { get; set; }
    internal Action? AfterReplaySnapshotApplied { get; set; }
    internal Action? AfterReplaySnapshotDispatched { get; set; }

    public bool IsConnected => Volatile.Read(ref _isConnected) != 0;

    public string? HandshakeNonce => Volatile.Read(ref _handshakeNonce);

    public PipeClient(string pipeName = "alvato.v1", ILogger? logger = null)
    {
        // A null pipe name throws; the default is used only when the argument is omitted.
        _pipeName = pipeName ?? throw new ArgumentNullException(nameof(pipeName));
        _logger = logger;
    }

    /// <summary>
    /// One-shot: a second call throws even after the pipe has dropped, since the read loop
    /// reconnects on its own. Any failure resets _connectStarted so the caller can try again;
    /// disposal makes it throw ObjectDisposedException.
    /// </summary>
    public async Task ConnectAsync(TimeSpan connectTimeout, CancellationToken ct)
    {
        CancellationToken shutdownToken;
        lock (_connectionLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_connectStarted)
            {
                throw new InvalidOperationException("Client is already connected.");
            }

            _connectStarted = true;
            shutdownToken = _shutdownCts.Token;
        }

        try
        {
            // Linking with the shutdown token lets DisposeAsync abort a connect that is still
            // waiting on the pipe, handshake or replay.
            using var connectLifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, shutdownToken);
            var connection = await OpenConnectionAsync(connectTimeout, connectLifetime.Token)
                .ConfigureAwait(false);

            var hook = BeforeConnectionPublishAsync;
            if (hook is not null)
            {
                await hook().ConfigureAwait(false);
            }

            // The connect timeout becomes the reconnect timeout, and only this first publication
            // starts the read loop.
            PublishOpenedConnection(connection, connectTimeout, startReadLoop: true, shutdownToken);
        }
        catch
        {
            lock (_connectionLock)
            {
                _connectStarted = false;
            }

            throw;
        }
    }

    /// <summary>
    /// Two-phase publication: the first lock installs the stream, nonce and new generation; outside
    /// the lock the replay fills the cache and reaches the subscribers captured then; the second
    /// lock sets IsConnected only if nothing was disposed or swapped. Commands are therefore
    /// rejected until the replay has been delivered.
    /// </summary>
    private void PublishOpenedConnection(
        OpenedConnection connection,
        TimeSpan reconnectTimeout,
        bool startReadLoop,
        CancellationToken stopToken)
    {
        lock (_connectionLock)
        {
            if (_disposed || stopToken.IsCancellationRequested)
            {
                connection.Stream.Dispose();
                throw new ObjectDisposedException(nameof(PipeClient));
            }

            _stream = connection.Stream;
            Volatile.Write(ref _handshakeNonce, connection.Nonce);
            Interlocked.Increment(ref _connectionGeneration);
            _reconnectTimeout = reconnectTimeout;
        }

        // The nonce was just set, so this returns the subscriber list unless the nonce was cleared
        // in between, in which case no one is notified.
        var snapshotSubscribers = ReplaceAuthoritativeSnapshotAndCaptureSubscribers(connection.InitialReplay);
        AfterReplaySnapshotApplied?.Invoke();

        // Delivery is envelope by envelope: each replayed event goes to every captured observer
        // before the next event is sent.
        foreach (var envelope in connection.InitialReplay)
        {
            foreach (var observer in snapshotSubscribers)
            {
                NotifyObserver(observer, envelope);
            }
        }

        AfterReplaySnapshotDispatched?.Invoke();

        lock (_connectionLock)
        {
            // Between the two locks, DisposeAsync may have set _stream to null; if the stream is
            // no longer the one installed above, it is closed and the publication fails.
            if (_disposed || stopToken.IsCancellationRequested || !ReferenceEquals(_stream, connection.Stream))
            {
                connection.Stream.Dispose();
                throw new ObjectDisposedException(nameof(PipeClient));
            }

            Volatile.Write(ref _isConnected, 1);
            if (startReadLoop)
            {
                // stopToken is the shutdown token, so disposal ends this loop.
                _readLoopTask = Task.Run(() => RunReadLoopAsync(stopToken));
            }
        }
    }

    /// <summary>
    /// Each of the three stages (pipe connect, handshake frame, replay transaction) gets its own
    /// full connectTimeout, so opening can take up to about three times that value. The when
    /// filters turn a timer cancellation into TimeoutException, while cancellation of ct still
    /// propagates as OperationCanceledException; the stream is disposed on any failure.
    /// </summary>
    private async Task<OpenedConnection> OpenConnectionAsync(TimeSpan connectTimeout, CancellationToken ct)
    {
        // "." is the local machine; the pipe is opened for reading and writing, in asynchronous
        // mode.
        var stream = new NamedPipeClientStream(
            serverName: ".",
            pipeName: _pipeName,
            direction: PipeDirection.InOut,
            options: PipeOptions.Asynchronous);

        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(connectTimeout);
            try
            {
                await stream.ConnectAsync(connectCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"Pipe '{_pipeName}' did not connect within {connectTimeout}.");
            }

            byte[]? handshakeBytes;
            using (var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                handshakeCts.CancelAfter(connectTimeout);
                try
                {
                    handshakeBytes = await PipeFrame.ReadAsync(stream, handshakeCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException(
                        $"Did not receive handshake on pipe '{_pipeName}' within {connectTimeout}.");
                }
            }

            // A null frame means the server closed the pipe before sending anything.
            if (handshakeBytes is null)
            {
                throw new InvalidOperationException("Pipe closed before handshake was received.");
            }

            var handshakeEnvelope = RpcEnvelopeExtensions.FromUtf8Bytes(handshakeBytes);
            if (handshakeEnvelope.Kind != "event" || handshakeEnvelope.Method != "ipc.handshake")
            {
                throw new InvalidOperationException(
                    $"Expected handshake event but received kind='{handshakeEnvelope.Kind}' method='{handshakeEnvelope.Method}'.");
            }

            // The nonce must be a non-empty string property of an object params; a missing
            // property or a non-object params leaves it null and the connection is rejected.
            var nonce = handshakeEnvelope.Params.ValueKind == JsonValueKind.Object
                        && handshakeEnvelope.Params.TryGetProperty("nonce", out var nonceElement)
                ? nonceElement.GetString()
                : null;
            if (string.IsNullOrEmpty(nonce))
            {
                throw new InvalidOperationException("Handshake event missing 'nonce' parameter.");
            }

            var initialReplay = await ReadInitialReplayAsync(stream, connectTimeout, ct).ConfigureAwait(false);
            return new OpenedConnection(stream, nonce, initialReplay);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The whole transaction must arrive within one timeout. A frame other than begin that comes
    /// first throws, and end is accepted only when both begin and end carry the same integer
    /// revision. Example: begin with revision 7, two events, end with revision 7 returns those two
    /// events; end with revision 8, or no revision, throws InvalidDataException.
    /// </summary>
    private async Task<RpcEnvelope[]> ReadInitialReplayAsync(
        NamedPipeClientStream stream,
        TimeSpan timeout,
        CancellationToken ct)
    {
        using var replayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        replayCts.CancelAfter(timeout);

        List<RpcEnvelope>? replay = null;
        long? revision = null;

        while (true)
        {
            byte[]? bytes;
            try
            {
                bytes = await PipeFrame.ReadAsync(stream, replayCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException(
                    $"Did not receive authoritative replay readiness on pipe '{_pipeName}' within {timeout}.");
            }

            if (bytes is null)
            {
                throw new InvalidOperationException("Pipe closed before authoritative replay readiness was received.");
            }

            var envelope = RpcEnvelopeExtensions.FromUtf8Bytes(bytes);
            if (envelope.Kind == "event"
                && string.Equals(envelope.Method, "ipc.replay.begin", StringComparison.Ordinal))
            {
                // A repeated begin starts a fresh buffer, discarding events collected so far.
                replay = new List<RpcEnvelope>();
                revision = TryGetReplayRevision(envelope.Params);
                continue;
            }

            if (envelope.Kind == "event"
                && string.Equals(envelope.Method, "ipc.replay.end", StringComparison.Ordinal))
            {
                var endRevision = TryGetReplayRevision(envelope.Params);
                if (replay is null || revision is null || endRevision != revision)
                {
                    throw new InvalidDataException(
                        "Pipe returned a malformed or mismatched authoritative replay transaction.");
                }

                return replay.ToArray();
            }

            if (replay is null)
            {
                throw new InvalidDataException(
                    $"Expected authoritative replay begin but received '{envelope.Method}'.");
            }

            replay.Add(envelope);
        }
    }

    /// <summary>
    /// The pending entry is registered before the frame is written, so a fast reply still finds it.
    /// The response timer starts only after the write finishes; the write itself is bounded only by
    /// ct. The callback turns disposal, caller cancellation and timeout into three different
    /// failures.
    /// </summary>
    public async Task<TResponse?> SendCommandAsync<TResponse>(
        string method,
        object parameters,
        TimeSpan timeout,
        CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // This check is repeated inside WriteFrameAsync under the write lock, because the
        // connection can drop after this point.
        if (_stream is null || !IsConnected)
        {
            throw new InvalidOperationException("Client is not connected.");
        }
        ArgumentNullException.ThrowIfNull(method);
        ArgumentNullException.ThrowIfNull(parameters);

        // Format "N" gives 32 hex digits with no dashes.
        var id = Guid.NewGuid().ToString("N");
        var envelope = RpcEnvelopeExtensions.WithParams(id, "command", method, parameters, s_camelOptions);

        // RunContinuationsAsynchronously keeps the caller's continuation from running inline on
        // the read loop when it completes this source.
        var tcs = new TaskCompletionSource<RpcEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        RpcEnvelope response;
        try
        {
            await WriteFrameAsync(envelope.ToUtf8Bytes(), ct).ConfigureAwait(false);

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _shutdownCts.Token);
            timeoutCts.CancelAfter(timeout);
            // Every completion path uses TrySet, so whichever of response, disconnect, disposal,
            // cancellation or timeout happens first decides the result.
            using var registration = timeoutCts.Token.Register(() =>
            {
                if (_shutdownCts.IsCancellationRequested)
                {
                    tcs.TrySetException(new OperationCanceledException(
                        "Client disposed before response was received."));
                }
                else if (ct.IsCancellationRequested)
                {
                    tcs.TrySetCanceled(ct);
                }
                else
                {
                    tcs.TrySetException(new TimeoutException(
                        $"Command '{method}' (id={id}) did not receive a response within {timeout}."));
                }
            });

            try
            {
                response = await tcs.Task.ConfigureAwait(false);
            }
            catch
            {
                _pending.TryRemove(id, out _);
                throw;
            }

            // An error reply becomes RpcErrorException, with code defaulting to "unknown" and
            // message to the method name. Example: params {"code":"denied"} give code "denied" and
            // the method name as message.
            if (response.Kind == "error")
            {
                var code = "unknown";
                var message = method;
                if (response.Params.ValueKind == JsonValueKind.Object)
                {
                    if (response.Params.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.String)
                    {
                        code = codeEl.GetString() ?? code;
                    }
                    if (response.Params.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String)
                    {
                        message = msgEl.GetString() ?? message;
                    }
                }
                throw new RpcErrorException(method, code, message);
            }

            // A payload that deserializes to null, such as JSON null, throws instead of being
            // returned.
            var typed = JsonSerializer.Deserialize<TResponse>(response.Params, s_camelOptions);
            if (typed is null)
            {
                throw new JsonException($"Response payload deserialized to null for method '{method}'.");
            }

            return typed;
        }
        finally
        {
            // Removal runs on every exit, including a failed write, so abandoned ids do not stay
            // in the table.
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Sent with kind "command" like SendCommandAsync but with no pending entry, so any reply for
    /// this id is logged as unknown and dropped. The returned task completes once the frame is
    /// written.
    /// </summary>
    public Task SendNotifyAsync(string method, object parameters, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_stream is null || !IsConnected)
        {
            throw new InvalidOperationException("Client is not connected.");
        }
        ArgumentNullException.ThrowIfNull(method);
        ArgumentNullException.ThrowIfNull(parameters);

        var id = Guid.NewGuid().ToString("N");
        var envelope = RpcEnvelopeExtensions.WithParams(id, "command", method, parameters, s_camelOptions);
        return WriteFrameAsync(envelope.ToUtf8Bytes(), ct);
    }

    /// <summary>
    /// The observer is added to a new list, and if a nonce is present it alone receives the
    /// filtered cached state, under the lock. Because DispatchEnvelope updates the cache and
    /// captures observers under the same lock, a concurrent live event reaches a new subscriber
    /// either through the snapshot or live, not both.
    /// </summary>
    public IDisposable SubscribeEvents(IObserver<RpcEnvelope> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);

        lock (_subscribersLock)
        {
            var updated = new List<IObserver<RpcEnvelope>>(_subscribers.Count + 1);
            updated.AddRange(_subscribers);
            updated.Add(observer);
            _subscribers = updated;

            // Replay only when the shared IPC connection is already authenticated.
            var snapshot = HandshakeNonce is null
                ? Array.Empty<RpcEnvelope>()
                : BuildAuthoritativeSnapshotWithinLock();
            foreach (var envelope in snapshot)
            {
                NotifyObserver(observer, envelope);
            }
        }

        // Disposing the returned token removes the observer.
        return new SubscriptionToken(this, observer);
    }

    /// <summary>
    /// Every entry that is the same reference is removed, so an observer subscribed twice is
    /// removed entirely by one token.
    /// </summary>
    private void Unsubscribe(IObserver<RpcEnvelope> observer)
    {
        lock (_subscribersLock)
        {
            var updated = new List<IObserver<RpcEnvelope>>(_subscribers.Count);
            foreach (var existing in _subscribers)
            {
                if (!ReferenceEquals(existing, observer))
                {
                    updated.Add(existing);
                }
            }

            _subscribers = updated;
        }
    }

    /// <summary>
    /// Idempotent. It marks the client disposed and clears state under the lock, empties the cache,
    /// and cancels shutdown, which fails waiting commands. Then it closes the stream to unblock the
    /// pending read, waits at most two seconds for the read loop, and fails any commands still
    /// pending before disposing the token source and semaphore.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        NamedPipeClientStream? streamToClose;
        Task? readLoop;
        lock (_connectionLock)
        {
            if (_disposed) return;
            _disposed = true;
            Volatile.Write(ref _handshakeNonce, null);
            Volatile.Write(ref _isConnected, 0);

            streamToClose = _stream;
            _stream = null;
            readLoop = _readLoopTask;
        }

        // With the nonce already null, DispatchEnvelope drops events from here on.
        ClearAuthoritativeState();
        if (!_shutdownCts.IsCancellationRequested)
        {
            try
            {
                await _shutdownCts.CancelAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger?.Debug(ex, "PipeClient: error during shutdown cancel");
            }
        }

        try
        {
            streamToClose?.Dispose();
        }
        catch (Exception ex)
        {
            _logger?.Debug(ex, "PipeClient: error disposing stream");
        }

        if (readLoop is not null)
        {
            // The wait is bounded; the read loop may still be running when disposal continues.
            await Task.WhenAny(readLoop, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
        }

        // Catches commands not already failed through their cancellation registration.
        foreach (var kvp in _pending)
        {
            kvp.Value.TrySetException(new OperationCanceledException("PipeClient was disposed."));
        }

        _pending.Clear();

        _shutdownCts.Dispose();
        _writeLock.Dispose();
    }

    // ------------------------------------------------------------------
    // Internals
    // ------------------------------------------------------------------

    private async Task WriteFrameAsync(ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // The generation is captured before the hook and the lock wait. Example: captured 1, a
        // reconnect publishes generation 2 while this frame waits, and the check below throws
        // IOException instead of sending on the new connection.
        var expectedGeneration = Volatile.Read(ref _connectionGeneration);
        var beforeWriteLock = BeforeWriteLockAsync;
        if (beforeWriteLock is not null)
        {
            await beforeWriteLock().ConfigureAwait(false);
        }

        // ct can cancel the wait for the lock, but not a write that has already started.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-read the field inside the lock so reconnect swaps observed concurrently
            // either send on the old stream or fail before touching the new one.
            var stream = Volatile.Read(ref _stream);
            if (stream is null || !IsConnected ||
                expectedGeneration != Volatile.Read(ref _connectionGeneration))
            {
                throw new IOException("Pipe connection changed before the queued frame could be written.");
            }

            await PipeFrame.WriteAsync(stream, payload, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// The outer loop runs once per connection and the inner loop reads its frames until
    /// cancellation, an IO or disposal error, or end of stream. Malformed JSON frames are logged
    /// and skipped; replay frames go to TryHandleReplayFrame and the rest to DispatchEnvelope. A
    /// reconnect publishes with startReadLoop false, so this same task continues with the new
    /// stream.
    /// </summary>
    private async Task RunReadLoopAsync(CancellationToken stopToken)
    {
        while (!stopToken.IsCancellationRequested)
        {
            var stream = Volatile.Read(ref _stream);
            if (stream is null)
            {
                return;
            }

            // Replay buffering is per connection and starts empty for each new stream.
            List<RpcEnvelope>? replayBuffer = null;
            long? replayRevision = null;

            while (!stopToken.IsCancellationRequested)
            {
                byte[]? frameBytes;
                try
                {
                    // A null result means the server closed the pipe.
                    frameBytes = await PipeFrame.ReadAsync(stream, stopToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (IOException ex)
                {
                    _logger?.Debug(ex, "PipeClient: read terminated");
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                if (frameBytes is null)
                {
                    break;
                }

                RpcEnvelope envelope;
                try
                {
                    envelope = RpcEnvelopeExtensions.FromUtf8Bytes(frameBytes);
                }
                catch (JsonException ex)
                {
                    _logger?.Warning(ex, "PipeClient: malformed envelope; ignoring");
                    continue;
                }

                if (TryHandleReplayFrame(envelope, ref replayBuffer, ref replayRevision))
                {
                    continue;
                }

                DispatchEnvelope(envelope);
            }

            lock (_connectionLock)
            {
                // Only this loop's own stream is cleared; DisposeAsync may have cleared it
                // already.
                if (ReferenceEquals(_stream, stream))
                {
                    _stream = null;
                    Volatile.Write(ref _handshakeNonce, null);
                    Volatile.Write(ref _isConnected, 0);
                }
            }

            // After EOF, forget the dead nonce and cached state but retain subscribers
            // so a reconnect can replay state to them.
            ClearAuthoritativeState();
            stream.Dispose();

            // Fail any pending request tasks: the pipe is gone.
            foreach (var kvp in _pending)
            {
                kvp.Value.TrySetException(new OperationCanceledException(
                    "Pipe disconnected before response was received."));
            }

            if (stopToken.IsCancellationRequested)
            {
                return;
            }

            // Each attempt waits 100 ms, then opens with the stored reconnect timeout. Failures
            // are logged and retried with no limit; the loop ends on success or once stopToken is
            // cancelled.
            var stopped = false;
            while (!stopToken.IsCancellationRequested && !stopped)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(100), stopToken).ConfigureAwait(false);
                    var reconnection = await OpenConnectionAsync(_reconnectTimeout, stopToken).ConfigureAwait(false);
                    PublishOpenedConnection(reconnection, _reconnectTimeout, startReadLoop: false, stopToken);
                    _logger?.Information("PipeClient: reconnected to pipe {PipeName}", _pipeName);
                    break;
                }
                catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
                {
                    stopped = true;
                }
                catch (Exception ex)
                {
                    _logger?.Debug(ex, "PipeClient: reconnect attempt failed for pipe {PipeName}", _pipeName);
                }
            }

            replayBuffer = null;
        }
    }

    /// <summary>
    /// Result of a successful open: the connected stream, the handshake nonce and the replayed
    /// events.
    /// </summary>
    private sealed record OpenedConnection(
        NamedPipeClientStream Stream,
        string Nonce,
        RpcEnvelope[] InitialReplay);

    /// <summary>
    /// Returns true when the frame belongs to the replay protocol and must not be dispatched.
    /// Unlike the initial replay, a malformed transaction is logged and discarded rather than
    /// thrown, and an end without a begin is also consumed. While a buffer is open, every following
    /// frame of any kind is added to it instead of going to DispatchEnvelope.
    /// </summary>
    private bool TryHandleReplayFrame(
        RpcEnvelope envelope,
        ref List<RpcEnvelope>? replayBuffer,
        ref long? replayRevision)
    {
        if (envelope.Kind == "event"
            && string.Equals(envelope.Method, "ipc.replay.begin", StringComparison.Ordinal))
        {
            replayBuffer = new List<RpcEnvelope>();
            replayRevision = TryGetReplayRevision(envelope.Params);
            return true;
        }

        if (envelope.Kind == "event"
            && string.Equals(envelope.Method, "ipc.replay.end", StringComparison.Ordinal))
        {
            var endRevision = TryGetReplayRevision(envelope.Params);
            var buffered = replayBuffer;
            // Example: begin revision 3 and end revision 3 commits; an end with no revision yields
            // null, which does not equal 3, so the buffer is discarded.
            var committed = buffered is not null
                            && replayRevision is not null
                            && endRevision == replayRevision;

            replayBuffer = null;
            replayRevision = null;

            if (committed)
            {
                // The cache is cleared before the buffered events are loaded, so state missing
                // from this replay is forgotten; non-event and non-replayable frames are not
                // cached but are still sent to observers.
                var snapshot = ReplaceAuthoritativeSnapshotAndCaptureSubscribers(buffered!);
                AfterReplaySnapshotApplied?.Invoke();

                foreach (var replayed in buffered!)
                {
                    foreach (var observer in snapshot)
                    {
                        NotifyObserver(observer, replayed);
                    }
                }

                // Hook at the boundary between snapshot publication and later live dispatch.
                AfterReplaySnapshotDispatched?.Invoke();
            }
            else
            {
                _logger?.Warning("PipeClient: discarded malformed or mismatched replay transaction");
            }

            return true;
        }

        if (replayBuffer is not null)
        {
            replayBuffer.Add(envelope);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only an integer that fits in Int64 counts; an absent property, a string or 3.5 give null.
    /// </summary>
    private static long? TryGetReplayRevision(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("revision", out var revisionElement)
            || revisionElement.ValueKind != JsonValueKind.Number
            || !revisionElement.TryGetInt64(out var revision))
        {
            return null;
        }

        return revision;
    }

    private void DispatchEnvelope(RpcEnvelope envelope)
    {
        switch (envelope.Kind)
        {
            case "response":
            case "error":
                // TryRemove lets each id complete at most once; a reply arriving after its command
                // timed out finds no entry and is logged.
                if (_pending.TryRemove(envelope.Id, out var tcs))
                {
                    tcs.TrySetResult(envelope);
                }
                else
                {
                    _logger?.Debug("PipeClient: received {Kind} for unknown id {Id} method {Method}",
                        envelope.Kind, envelope.Id, envelope.Method);
                }
                break;

            case "event":
                IObserver<RpcEnvelope>[] observers;
                lock (_subscribersLock)
                {
                    if (HandshakeNonce is null)
                    {
                        // No authenticated connection; the event is dropped.
                        return;
                    }

                    RememberAuthoritativeEventWithinLock(envelope);
                    observers = _subscribers.ToArray();
                }

                foreach (var observer in observers)
                {
                    NotifyObserver(observer, envelope);
                }
                break;

            default:
                _logger?.Debug("PipeClient: ignoring envelope of unknown kind {Kind} (id {Id}, method {Method})",
                    envelope.Kind, envelope.Id, envelope.Method);
                break;
        }
    }

    /// <summary>
    /// Takes the subscribers lock because the cache is shared with SubscribeEvents and dispatch.
    /// </summary>
    private void ClearAuthoritativeState()
    {
        lock (_subscribersLock)
        {
            _latestAuthoritativeEvents.Clear();
        }
    }

    /// <summary>
    /// Returns the current list itself, which callers iterate outside the lock because lists are
    /// replaced, never modified. With no nonce the cache is left as is and nobody is returned.
    /// </summary>
    private List<IObserver<RpcEnvelope>> ReplaceAuthoritativeSnapshotAndCaptureSubscribers(
        IReadOnlyList<RpcEnvelope> snapshot)
    {
        lock (_subscribersLock)
        {
            if (HandshakeNonce is null)
            {
                return new List<IObserver<RpcEnvelope>>();
            }

            _latestAuthoritativeEvents.Clear();
            foreach (var envelope in snapshot)
            {
                RememberAuthoritativeEventWithinLock(envelope);
            }

            return _subscribers;
        }
    }

    /// <summary>
    /// Only replayable event methods are cached, keyed by method so the newest wins. Params are
    /// cloned so the cached element stays usable on its own after the source document is gone.
    /// </summary>
    private void RememberAuthoritativeEventWithinLock(RpcEnvelope envelope)
    {
        if (envelope.Kind != "event" || !IsReplayableStateMethod(envelope.Method))
        {
            return;
        }

        _latestAuthoritativeEvents[envelope.Method] = new RpcEnvelope(
            envelope.Id,
            envelope.Kind,
            envelope.Method,
            envelope.Params.Clone());

        // Leaving proctoring mode drops a cached proctoring screen lock so it is not
        // replayed to later subscribers.
        if (envelope.Method == "mode.changed"
            && !string.Equals(
                TryGetString(envelope.Params, "newMode"),
                "Proctoring",
                StringComparison.OrdinalIgnoreCase)
            && _latestAuthoritativeEvents.TryGetValue(
                "screen.lock.changed",
                out var screenLock)
            && TryGetBoolean(screenLock.Params, "locked") == true)
        {
            // Example: a cached lock with locked true and reason "proctoring:exam" is removed when
            // mode.changed has any newMode other than Proctoring, including a missing one; a lock
            // with another reason stays cached.
            var reason = TryGetString(screenLock.Params, "reason");
            if (reason is not null
                && reason.StartsWith("proctoring:", StringComparison.OrdinalIgnoreCase))
            {
                _latestAuthoritativeEvents.Remove("screen.lock.changed");
            }
        }
    }

    /// <summary>
    /// Builds the new-subscriber snapshot in a fixed order with mode first. policy.updated is kept
    /// only if its mode matches the cached mode, and proctoring.* events other than session-state
    /// only while in Proctoring mode. Example: mode Proctoring with sessionId " s1 " normalizes to
    /// "s1", so a timer event with "S1" is kept and one with "s2" or none is skipped.
    /// </summary>
    private RpcEnvelope[] BuildAuthoritativeSnapshotWithinLock()
    {
        _latestAuthoritativeEvents.TryGetValue("mode.changed", out var modeEvent);
        var isProctoring = modeEvent is not null
                           && string.Equals(
                               TryGetString(modeEvent.Params, "newMode"),
                               "Proctoring",
                               StringComparison.OrdinalIgnoreCase);
        var cachedMode = modeEvent is null ? null : TryGetString(modeEvent.Params, "newMode");

        // Capture sessionId from the cached mode.changed atomically with the snapshot.
        var currentSessionId = isProctoring && modeEvent is not null
            ? NormalizeSessionId(TryGetString(modeEvent.Params, "sessionId"))
            : null;

        // Lists the same seven methods as IsReplayableStateMethod, so a snapshot holds at most
        // seven events; screen.lock.changed has no proctoring prefix, so the mode and session
        // filters never drop it.
        string[] order =
        {
            "mode.changed",
            "policy.updated",
            "proctoring.web-control.changed",
            "proctoring.session-state.changed",
            "screen.lock.changed",
            "proctoring.timer.changed",
            "proctoring.timer.synced"
        };

        var snapshot = new List<RpcEnvelope>(order.Length);
        foreach (var method in order)
        {
            if (!_latestAuthoritativeEvents.TryGetValue(method, out var envelope))
            {
                continue;
            }

            if (method == "policy.updated"
                && cachedMode is not null
                && !string.Equals(cachedMode, TryGetString(envelope.Params, "mode"), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (method.StartsWith("proctoring.", StringComparison.Ordinal)
                && method != "proctoring.session-state.changed"
                && !isProctoring)
            {
                continue;
            }

            // Session scoping: skip proctoring-domain events whose sessionId does not match the
            // captured current sessionId.
            if (method.StartsWith("proctoring.", StringComparison.Ordinal)
                && currentSessionId is not null)
            {
                var envSessionId = NormalizeSessionId(TryGetString(envelope.Params, "sessionId"));
                if (!string.Equals(currentSessionId, envSessionId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
            }

            snapshot.Add(envelope);
        }

        return snapshot.ToArray();
    }

    /// <summary>
    /// A method added here but not to the order array in BuildAuthoritativeSnapshotWithinLock is
    /// cached but never replayed to new subscribers.
    /// </summary>
    private static bool IsReplayableStateMethod(string method) => method
        is "mode.changed"
        or "policy.updated"
        or "proctoring.web-control.changed"
        or "proctoring.session-state.changed"
        or "proctoring.timer.changed"
        or "proctoring.timer.synced"
        or "screen.lock.changed";

    /// <summary>
    /// Null for a non-object payload, a missing property or a non-string value.
    /// </summary>
    private static string? TryGetString(JsonElement payload, string propertyName)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty(propertyName, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// Null when the property is absent or not a JSON boolean; callers compare with true, so null
    /// acts as false.
    /// </summary>
    private static bool? TryGetBoolean(JsonElement payload, string propertyName)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty(propertyName, out var value)
            || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return null;
        }

        return value.GetBoolean();
    }

    /// <summary>
    /// Blank or whitespace ids become null and others are trimmed, so " s1 " compares equal to
    /// "s1".
    /// </summary>
    private static string? NormalizeSessionId(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Observer exceptions are logged and swallowed, so one failing subscriber neither stops
    /// delivery to the rest nor ends the read loop.
    /// </summary>
    private void NotifyObserver(IObserver<RpcEnvelope> observer, RpcEnvelope envelope)
    {
        try
        {
            observer.OnNext(envelope);
        }
        catch (Exception ex)
        {
            _logger?.Warning(ex, "PipeClient: subscriber threw on event {Method}", envelope.Method);
        }
    }

    /// <summary>
    /// Returned by SubscribeEvents; the first Dispose unsubscribes its observer and later calls
    /// return early.
    /// </summary>
    private sealed class SubscriptionToken : IDisposable
    {
        private readonly PipeClient _client;
        private readonly IObserver<RpcEnvelope> _observer;
        private bool _disposed;

        public SubscriptionToken(PipeClient client, IObserver<RpcEnvelope> observer)
        {
            _client = client;
            _observer = observer;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _client.Unsubscribe(_observer);
        }
    }
}
