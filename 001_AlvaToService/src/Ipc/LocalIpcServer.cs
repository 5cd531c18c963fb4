/*
 * Runs a local named-pipe RPC server. A dedicated accept loop keeps one listening pipe at a time,
 * authorises each client through the security policy, and hands each admitted pipe to a detached
 * per-connection task. That task writes a handshake and replays the latest remembered state events
 * between begin and end markers. Only then does it join the broadcast set, read request frames,
 * dispatch them by method name and write one response for each. Broadcasts and admission share one
 * lock and a revision counter, so a replayable event remembered after a snapshot forces a fresh
 * replay. StartAsync waits for the first listener; StopAsync cancels, closes the listener and
 * drains within timeouts.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;
using AlvaTo.Common.Ipc;

namespace AlvaTo.Service.Ipc;

/// <summary>
/// Concrete <see cref="ILocalIpcServer"/> backed by a single named pipe server. The server:
/// </summary>
/// <remarks>
/// <list type="number">
///   <item><description>
///     Announces itself with an <c>ipc.handshake</c> event as the first message on a new connection.
///   </description></item>
///   <item><description>
///     Authorises the connecting client against the configured SID/user via <see cref="ILocalIpcSecurityPolicy"/>.
///   </description></item>
///   <item><description>
///     Dispatches request envelopes to registered method handlers and writes back a response envelope.
///   </description></item>
/// </list>
/// Broadcasts fan out to every admitted connection; connections whose writes fail or time out are evicted.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class LocalIpcServer : ILocalIpcServer, IAsyncDisposable
{
    /// <summary>
    /// Shared serializer settings passed to every WithParams call in this class: camelCase property
    /// names, with null values left out.
    /// </summary>
    private static readonly JsonSerializerOptions s_camelOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// Held by ReleaseConnectionSlot and by the disposal step in DisposeAsync, so a connection that
    /// ends after disposal skips Release on a disposed semaphore instead of calling it.
    /// </summary>
    private readonly object _connectionSlotsLifetimeLock = new();
    /// <summary>
    /// Cancelled by StopAsync. Its token drives the accept loop and every connection handler, and
    /// it is linked into every write deadline.
    /// </summary>
    private readonly CancellationTokenSource _stopCts = new();
    /// <summary>
    /// Maps method names to handlers. The ordinal comparer makes names case-sensitive, and
    /// registering a name again replaces the earlier handler.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<RpcEnvelope, CancellationToken, Task<RpcEnvelope>>> _handlers
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Connections admitted to broadcast fan-out, added only once a replay pass finishes at the
    /// current revision. Entries leave on a failed broadcast write, at connection end or in
    /// StopAsync.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConnectionState> _connections = new();
    /// <summary>
    /// Every authorised connection, from acceptance until its handler's finally block, including
    /// those still in handshake or replay. StopAsync disposes and awaits these.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConnectionState> _acceptedConnections = new();
    /// <summary>
    /// Guards _latestReplayableEvents and _replayStateRevision, and makes the broadcast snapshot of
    /// _connections and the admission check atomic with them.
    /// </summary>
    private readonly object _replayStateLock = new();
    /// <summary>
    /// Holds one latest envelope per replayable method name; a newer event for the same method
    /// overwrites the older one.
    /// </summary>
    private readonly Dictionary<string, RpcEnvelope> _latestReplayableEvents = new(StringComparer.Ordinal);
    private readonly ILocalIpcSecurityPolicy _securityPolicy;
    private readonly bool _reauthorizeCommands;
    private readonly ILogger _logger;
    /// <summary>
    /// Used both as the pipe's maximum instance count and as the size of the slot semaphore.
    /// </summary>
    private readonly int _maxConcurrentConnections;
    /// <summary>
    /// One slot per live pipe instance, counting the one currently listening.
    /// </summary>
    private readonly SemaphoreSlim _connectionSlots;
    private readonly object _listenerLock = new();
    /// <summary>
    /// Completed by the first SetListeningServer, cancelled on stop, or faulted by an accept-loop
    /// error. Only the first outcome counts, and asynchronous continuations keep StartAsync's
    /// resumption off the accept-loop thread.
    /// </summary>
    private readonly TaskCompletionSource _firstListenerReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The pipe currently blocked in WaitForConnection. It is kept so CloseListeningServer can
    /// dispose it and break that blocking wait.
    /// </summary>
    private NamedPipeServerStream? _listeningServer;
    private Task? _acceptLoopTask;
    private bool _started;
    private bool _disposed;
    private bool _connectionSlotsDisposed;
    /// <summary>
    /// Incremented for each remembered replayable event. Admission compares it with the value
    /// captured at snapshot time, and the replay markers carry it to the client.
    /// </summary>
    private long _replayStateRevision;

    /// <summary>Maximum time <see cref="StopAsync"/> waits for the accept loop and for connection handlers to drain.</summary>
    internal TimeSpan ConnectionDrainTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Per-write deadline applied to automatic handshake and replay frame writes. This cannot unblock
    /// a direct caller that already owns the connection write gate and is awaiting a write outside
    /// the connection.
    /// </summary>
    internal TimeSpan ConnectionWriteTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <param name="reauthorizeCommands">
    /// Production must keep the default <see langword="false"/>: admission is O(1) after the pipe is
    /// identified. When enabled, the client is authorised again before every command is dispatched
    /// and the connection is closed if that check fails.
    /// </param>
    public LocalIpcServer(
        ILocalIpcSecurityPolicy securityPolicy,
        ILogger logger,
        string pipeName = "alvato.v1",
        int maxConcurrentConnections = 16,
        bool reauthorizeCommands = false)
    {
        _securityPolicy = securityPolicy ?? throw new ArgumentNullException(nameof(securityPolicy));
        _reauthorizeCommands = reauthorizeCommands;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        PipeName = pipeName ?? throw new ArgumentNullException(nameof(pipeName));
        _maxConcurrentConnections = maxConcurrentConnections;
        // The semaphore starts full, so the accept loop can create at most
        // maxConcurrentConnections pipes at once. A value of zero or less makes SemaphoreSlim
        // throw here.
        _connectionSlots = new SemaphoreSlim(maxConcurrentConnections, maxConcurrentConnections);
    }

    /// <summary>Pipe name this server is bound to.</summary>
    public string PipeName { get; }

    /// <summary>
    /// ActiveConnectionCount counts only admitted connections; TrackedConnectionCount also includes
    /// those still in handshake or replay.
    /// </summary>
    internal int ActiveConnectionCount => _connections.Count;
    internal int TrackedConnectionCount => _acceptedConnections.Count;

    /// <summary>
    /// Test-only hook invoked just before the handshake frame is written on a newly accepted
    /// connection.
    /// </summary>
    internal Func<CancellationToken, Task>? BeforeHandshakeWriteAsync { get; set; }

    /// <summary>
    /// Test-only hook invoked just before each replayed app event frame is written while the
    /// connection write gate is still held. Integration tests use it to insert a mutation after a
    /// replay snapshot was captured but before that snapshot is committed on the wire.
    /// </summary>
    internal Func<long, RpcEnvelope, CancellationToken, Task>? BeforeReplayEventWriteAsync { get; set; }

    /// <summary>Closes every accepted connection without waiting. Test-only; production shutdown uses <see cref="StopAsync"/>.</summary>
    internal void DisconnectAllConnectionsForTesting()
    {
        // Iterates over a copy so removal is allowed during the loop. TryRemove keeps a racing
        // eviction from disposing the same entry twice, and each handler's finally block still
        // releases its slot and its accepted-set entry.
        foreach (var entry in _connections.ToArray())
        {
            if (_connections.TryRemove(entry.Key, out var connection))
            {
                connection.Dispose();
            }
        }
    }

    public async Task StartAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started)
        {
            throw new InvalidOperationException("Server already started.");
        }

        _started = true;
        // LongRunning gives the loop its own thread, because it blocks in the semaphore Wait,
        // WaitForConnection and the synchronous authorisation. Passing CancellationToken.None
        // ensures the task always starts and the loop handles stopping itself.
        _acceptLoopTask = Task.Factory.StartNew(
            () => RunAcceptLoop(_stopCts.Token),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

        // Cancelling the caller's token only abandons this wait, and the accept loop keeps
        // running. If the loop fails before any pipe listens, its exception surfaces here.
        using var readyCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _stopCts.Token);
        await _firstListenerReady.Task.WaitAsync(readyCts.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns immediately if the server was never started. A repeated call skips cancellation but
    /// runs the close and drain steps again.
    /// </summary>
    public async Task StopAsync()
    {
        if (!_started)
        {
            return;
        }

        if (!_stopCts.IsCancellationRequested)
        {
            await _stopCts.CancelAsync().ConfigureAwait(false);
        }

        // Disposing the pipe blocked in WaitForConnection makes that blocking call throw, and the
        // loop exits through one of its stop-time catch blocks.
        CloseListeningServer();

        // Drain the accept loop before draining connection handlers. This closes the window where a
        // pending accept can still create a NamedPipeServerStream after dispose.
        if (_acceptLoopTask is not null)
        {
            // Waits for the loop to end but no longer than the drain timeout. WhenAny does not
            // rethrow the loop task's exception.
            await Task.WhenAny(_acceptLoopTask, Task.Delay(ConnectionDrainTimeout)).ConfigureAwait(false);
        }

        // Disposing each stream makes pending reads and writes fail, so every handler reaches its
        // finally block and releases its slot.
        var acceptedSnapshot = _acceptedConnections.Values.ToArray();
        foreach (var connection in acceptedSnapshot)
        {
            connection.Dispose();
        }
        var handlersToAwait = acceptedSnapshot.Select(c => c.ConnectionTask).ToArray();
        if (handlersToAwait.Length > 0)
        {
            // Connection tasks still running after ConnectionDrainTimeout are left behind, and
            // StopAsync returns anyway.
            await Task.WhenAny(Task.WhenAll(handlersToAwait), Task.Delay(ConnectionDrainTimeout)).ConfigureAwait(false);
        }

        // Empties the broadcast set so later broadcasts reach no one. The accepted set empties as
        // handlers finish.
        _connections.Clear();
    }

    /// <summary>
    /// Can be called before or after StartAsync; dispatch reads the dictionary at request time, so
    /// the newest registration for a name wins.
    /// </summary>
    public void Register(string method, Func<RpcEnvelope, CancellationToken, Task<RpcEnvelope>> handler)
    {
        ArgumentNullException.ThrowIfNull(method);
        ArgumentNullException.ThrowIfNull(handler);
        _handlers[method] = handler;
    }

    /// <summary>
    /// Serialises the event once and shares the bytes across all connections. Write failures are
    /// absorbed per connection, so only cancellation makes this method throw.
    /// </summary>
    public async Task BroadcastEventAsync(RpcEnvelope evt, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(evt);
        // A broadcast that is already cancelled returns before touching replay state.
        ct.ThrowIfCancellationRequested();
        var payload = evt.ToUtf8Bytes();
        var writeTimeout = ConnectionWriteTimeout;
        ConnectionState[] snapshot;
        // Remembering the event and taking the connection snapshot under one lock means a
        // connection is either in this snapshot or must pass the revision check afterwards. A
        // bumped revision then forces it to replay again.
        lock (_replayStateLock)
        {
            RememberReplayableEventWithinLock(evt);
            snapshot = _connections.Values.ToArray();
        }

        var deliveries = new Task[snapshot.Length];
        for (var i = 0; i < snapshot.Length; i++)
        {
            // All deliveries start together, so one slow client delays completion by at most its
            // write deadline rather than serialising the others.
            deliveries[i] = BroadcastToConnectionAsync(snapshot[i], payload, writeTimeout, ct);
        }

        await Task.WhenAll(deliveries).ConfigureAwait(false);
        // The event stays remembered for replay even when cancellation is reported here.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Requires the caller to hold <see cref="_replayStateLock"/>. The event is stored before its
    /// broadcast fan-out, so a joining connection also covers events whose broadcasts ended
    /// before that connection entered the replay snapshot.
    /// </summary>
    private void RememberReplayableEventWithinLock(RpcEnvelope evt)
    {
        // Events of other kinds or methods are still broadcast, but they are not stored and do not
        // bump the revision.
        if (evt.Kind != "event" || !IsReplayableStateMethod(evt.Method))
        {
            return;
        }

        // Clone makes a JsonElement that stays readable after the caller's underlying JsonDocument
        // is disposed.
        _latestReplayableEvents[evt.Method] = new RpcEnvelope(
            evt.Id,
            evt.Kind,
            evt.Method,
            evt.Params.Clone());
        // When the mode leaves Proctoring, a stored lock event that proctoring set is dropped. For
        // example, with a stored locked=true, reason "proctoring:exam", a mode.changed with
        // newMode "Idle" removes it, and replay then falls back to the default unlocked snapshot.
        // A missing newMode also counts as leaving.
        if (evt.Method == "mode.changed"
            && !string.Equals(
                TryGetString(evt.Params, "newMode"),
                "Proctoring",
                StringComparison.OrdinalIgnoreCase)
            && _latestReplayableEvents.TryGetValue("screen.lock.changed", out var lockEvent)
            && TryGetBoolean(lockEvent.Params, "locked") == true)
        {
            var reason = TryGetString(lockEvent.Params, "reason");
            if (reason is not null && reason.StartsWith("proctoring:", StringComparison.OrdinalIgnoreCase))
            {
                _latestReplayableEvents.Remove("screen.lock.changed");
            }
        }
        // The revision moves even if the new event equals the stored one, so any remembered event
        // forces in-flight replays to repeat.
        _replayStateRevision++;
    }

    /// <summary>
    /// Only methods also listed in replayMethods in BuildReplaySnapshotWithinLock are replayed.
    /// That list, not this one, fixes the replay order.
    /// </summary>
    private static bool IsReplayableStateMethod(string method) => method is
        "mode.changed" or
        "policy.updated" or
        "proctoring.web-control.changed" or
        "proctoring.session-state.changed" or
        "proctoring.timer.changed" or
        "proctoring.timer.synced" or
        "screen.lock.changed";

    /// <summary>
    /// Requires the caller to hold <see cref="_replayStateLock"/>. A live proctoring mode is the
    /// replay context for other snapshots; falling back to Idle avoids sending a mode-less replay.
    /// </summary>
    private RpcEnvelope[] BuildReplaySnapshotWithinLock()
    {
        _latestReplayableEvents.TryGetValue("mode.changed", out var modeChanged);
        // With no stored mode event, a synthetic Idle event is used, so every replay starts with a
        // mode.
        modeChanged ??= CreateDefaultIdleModeSnapshot();
        var replayMode = modeChanged is null
            ? null
            : TryGetString(modeChanged.Params, "newMode");
        var replayProctoringContext = modeChanged is not null &&
            replayMode is not null &&
            string.Equals(replayMode, "Proctoring", StringComparison.OrdinalIgnoreCase);
        // Only a proctoring replay has a session filter. A missing or blank sessionId gives null,
        // which disables the session check below.
        var replaySessionId = replayProctoringContext
            ? NormalizeSessionId(TryGetString(modeChanged!.Params, "sessionId"))
            : null;
        // Sets the wire order of a replay: mode first, then policy, proctoring state, screen lock
        // and the timers.
        var replayMethods = new[]
        {
            "mode.changed",
            "policy.updated",
            "proctoring.web-control.changed",
            "proctoring.session-state.changed",
            "screen.lock.changed",
            "proctoring.timer.changed",
            "proctoring.timer.synced",
        };
        var replay = new List<RpcEnvelope>(replayMethods.Length);
        foreach (var method in replayMethods)
        {
            RpcEnvelope? envelope;
            // Methods without a stored event are skipped, except screen.lock.changed, which falls
            // back to the default unlocked snapshot.
            if (method == "mode.changed")
            {
                envelope = modeChanged;
            }
            else if (!_latestReplayableEvents.TryGetValue(method, out envelope) &&
                method == "screen.lock.changed")
            {
                envelope = CreateDefaultUnlockedScreenSnapshot();
            }

            // Three filters apply. policy.updated must match the replayed mode; proctoring events
            // other than session-state need a proctoring mode; and all proctoring events must
            // match the session. With mode Proctoring and session "S1", a timer with " s1 " is
            // kept, one with "S2" or none is dropped, and a policy with mode "Idle" is dropped.
            if (envelope is not null &&
                // Skip a latest policy or proctoring event that does not belong to the replayed
                // mode or proctoring session.
                (method != "policy.updated" ||
                    replayMode is null ||
                    string.Equals(
                        replayMode,
                        TryGetString(envelope.Params, "mode"),
                        StringComparison.OrdinalIgnoreCase)) &&
                (!method.StartsWith("proctoring.", StringComparison.Ordinal) ||
                    method == "proctoring.session-state.changed" ||
                    replayProctoringContext) &&
                (!method.StartsWith("proctoring.", StringComparison.Ordinal) ||
                    replaySessionId is null ||
                    string.Equals(
                        replaySessionId,
                        NormalizeSessionId(TryGetString(envelope.Params, "sessionId")),
                        StringComparison.OrdinalIgnoreCase)))
            {
                replay.Add(envelope);
            }
        }

        return replay.ToArray();
    }

    /// <summary>
    /// Built fresh for each replay with a fixed id and never stored, so it does not affect the
    /// revision.
    /// </summary>
    private static RpcEnvelope CreateDefaultIdleModeSnapshot() => RpcEnvelopeExtensions.WithParams(
        "ipc-authoritative-default-mode",
        "event",
        "mode.changed",
        new
        {
            previousMode = "Idle",
            newMode = "Idle",
            reason = "ipc:authoritative-replay",
            sessionId = (string?)null,
        },
        s_camelOptions);

    /// <summary>
    /// Default used when no screen lock event has been remembered; like the mode default, it is
    /// never stored.
    /// </summary>
    private static RpcEnvelope CreateDefaultUnlockedScreenSnapshot() => RpcEnvelopeExtensions.WithParams(
        "ipc-authoritative-default-screen-lock",
        "event",
        "screen.lock.changed",
        new
        {
            locked = false,
            reason = "ipc:authoritative-replay",
            sessionId = (string?)null,
        },
        s_camelOptions);

    /// <summary>
    /// Returns null for a non-object payload, a missing property or a non-string value such as a
    /// number.
    /// </summary>
    private static string? TryGetString(System.Text.Json.JsonElement payload, string propertyName) =>
        payload.ValueKind == System.Text.Json.JsonValueKind.Object &&
        payload.TryGetProperty(propertyName, out var value) &&
        value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only JSON true or false produce a value, so a string "true" yields null and fails the ==
    /// true test above.
    /// </summary>
    private static bool? TryGetBoolean(System.Text.Json.JsonElement payload, string propertyName) =>
        payload.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !payload.TryGetProperty(propertyName, out var value) ||
            value.ValueKind is not (
                System.Text.Json.JsonValueKind.True or
                System.Text.Json.JsonValueKind.False)
            ? null
            : value.GetBoolean();

    /// <summary>
    /// Trims surrounding whitespace, turning " S1 " into "S1", and maps null, empty or
    /// whitespace-only values to null.
    /// </summary>
    private static string? NormalizeSessionId(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private async Task BroadcastToConnectionAsync(
        ConnectionState connection,
        ReadOnlyMemory<byte> payload,
        TimeSpan writeTimeout,
        CancellationToken ct)
    {
        // A pending named-pipe write cannot be unblocked by the caller's CancellationToken alone, so
        // every attempted write gets its own deadline. A failed or timed-out write evicts the
        // connection.
        using var writeCts = CreateConnectionWriteDeadline(writeTimeout, ct);
        // Catches every failure, so one client cannot fail the whole broadcast.
        try
        {
            await connection.WriteFrameAsync(payload, writeCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // TryRemove lets only one of several concurrent failing broadcasts dispose the
            // connection. Disposal breaks the handler's pending read, so its cleanup releases the
            // slot.
            if (_connections.TryRemove(connection.Id, out var rejected))
            {
                try
                {
                    rejected.Dispose();
                }
                catch (Exception disposeEx)
                {
                    _logger.Debug(disposeEx, "LocalIpcServer: failed to dispose evicted connection {ConnectionId}", connection.Id);
                }
            }

            // Caller cancellation is checked before shutdown, and only a write failing for neither
            // reason logs a warning.
            if (ct.IsCancellationRequested)
            {
                _logger.Debug(ex, "LocalIpcServer: caller cancelled broadcast to connection {ConnectionId}; connection evicted", connection.Id);
            }
            else if (_stopCts.IsCancellationRequested)
            {
                _logger.Debug(ex, "LocalIpcServer: shutdown cancelled broadcast to connection {ConnectionId}; connection evicted", connection.Id);
            }
            else
            {
                _logger.Warning(
                    ex,
                    "LocalIpcServer: broadcast to connection {ConnectionId} failed or exceeded the {TimeoutMs}ms write deadline; connection evicted",
                    connection.Id,
                    writeTimeout.TotalMilliseconds);
            }
        }
    }

    /// <summary>
    /// The token fires on caller cancellation, on stop or after writeTimeout, whichever comes
    /// first, and the caller must dispose it.
    /// </summary>
    private CancellationTokenSource CreateConnectionWriteDeadline(
        TimeSpan writeTimeout,
        CancellationToken callerToken)
    {
        var writeCts = CancellationTokenSource.CreateLinkedTokenSource(callerToken, _stopCts.Token);
        writeCts.CancelAfter(writeTimeout);
        return writeCts;
    }

    /// <summary>
    /// Sets _disposed before stopping so repeated calls return early. Stop errors are logged rather
    /// than thrown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            await StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "LocalIpcServer: error during DisposeAsync stop");
        }

        _stopCts.Dispose();
        // Setting the flag under the lock makes any concurrent ReleaseConnectionSlot either finish
        // before disposal or skip Release.
        lock (_connectionSlotsLifetimeLock)
        {
            _connectionSlotsDisposed = true;
            _connectionSlots.Dispose();
        }
    }

    private void RunAcceptLoop(CancellationToken stopToken)
    {
        while (!stopToken.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            var connectionSlotHeld = false;
            try
            {
                // Blocks while every slot belongs to a live connection or listener. No new pipe
                // exists until one ends, and a stop throws OperationCanceledException here.
                _connectionSlots.Wait(stopToken);
                connectionSlotHeld = true;
                // Pipe ACLs are Windows-only; elsewhere the same pipe is created without an ACL.
                server = !OperatingSystem.IsWindows()
                    ? new NamedPipeServerStream(PipeName, PipeDirection.InOut, _maxConcurrentConnections, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096)
                    : NamedPipeServerStreamAcl.Create(
                    PipeName,
                    PipeDirection.InOut,
                    _maxConcurrentConnections,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    inBufferSize: 4096,
                    outBufferSize: 4096,
                    pipeSecurity: _securityPolicy.BuildServerSecurity());
                // Publishing the pipe lets StopAsync close it. The first call also completes
                // StartAsync.
                SetListeningServer(server);

                // Returns when a client connects, or throws once CloseListeningServer disposes the
                // pipe during stop.
                server.WaitForConnection();
                // After this line the listener reference no longer points at the connected pipe,
                // so CloseListeningServer will not dispose it.
                ClearListeningServer(server);

                var connectionId = Guid.NewGuid();
                // The accept loop runs on its own long-running thread, so it waits synchronously
                // for the authorisation result.
                var authorized = _securityPolicy
                    .AuthorizeClientAsync(server, stopToken)
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                // A rejected client gets no frame. The pipe is disposed and the slot returned, and
                // the flags are reset so the catch and finally blocks do not repeat either step.
                if (!authorized)
                {
                    _logger.Warning("LocalIpcServer: rejected unauthorized client on connection {ConnectionId}", connectionId);
                    server.Dispose();
                    server = null;
                    ReleaseConnectionSlot();
                    connectionSlotHeld = false;
                    continue;
                }

                // Hand the per-connection work to a detached task. The accept loop immediately
                // resumes listening for the next connection.
                var connectionStream = server;
                // From here the slot and the pipe belong to the connection task, whose finally
                // block releases both.
                server = null; // ownership transferred to HandleConnectionAsync
                connectionSlotHeld = false;
                var state = new ConnectionState(connectionId, connectionStream);
                // Registered before the task starts so StopAsync can see and dispose the
                // connection.
                _acceptedConnections[connectionId] = state;
                // Starting with CancellationToken.None ensures the handler runs, so its finally
                // block always releases the slot.
                state.ConnectionTask = Task.Run(() => HandleConnectionAsync(state, stopToken), CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                // Reached when the slot wait or the authorisation is cancelled. A pipe not yet
                // handed off is disposed, and a held slot is returned.
                server?.Dispose();
                _firstListenerReady.TrySetCanceled(stopToken);
                if (connectionSlotHeld)
                {
                    ReleaseConnectionSlot();
                }
                break;
            }
            catch (ObjectDisposedException) when (stopToken.IsCancellationRequested)
            {
                // Before any listener exists this makes StartAsync end as cancelled; afterwards
                // the call has no effect.
                _firstListenerReady.TrySetCanceled(stopToken);
                if (connectionSlotHeld)
                {
                    ReleaseConnectionSlot();
                }
                break;
            }
            // Off Windows the disposed listener fails WaitForConnection with a SocketException (operation canceled).
            catch (Exception ex) when ((ex is IOException || ex is System.Net.Sockets.SocketException) && stopToken.IsCancellationRequested)
            {
                _firstListenerReady.TrySetCanceled(stopToken);
                if (connectionSlotHeld)
                {
                    ReleaseConnectionSlot();
                }
                break;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "LocalIpcServer: accept loop error");
                _firstListenerReady.TrySetException(ex);
                server?.Dispose();
                if (connectionSlotHeld)
                {
                    ReleaseConnectionSlot();
                }
                // Avoid spinning on persistent errors.
                if (stopToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(50)))
                {
                    break;
                }
            }
            finally
            {
                // On exception paths this clears the reference to this iteration's pipe.
                // ClearListeningServer leaves a newer pipe untouched.
                if (server is not null)
                {
                    ClearListeningServer(server);
                }
            }
        }
    }

    private void SetListeningServer(NamedPipeServerStream server)
    {
        lock (_listenerLock)
        {
            _listeningServer = server;
        }
        // Called outside the lock; only the first call changes the task.
        _firstListenerReady.TrySetResult();
    }

    private void ClearListeningServer(NamedPipeServerStream server)
    {
        lock (_listenerLock)
        {
            // The reference check keeps a late clear for an older pipe from dropping a newer
            // listener.
            if (ReferenceEquals(_listeningServer, server))
            {
                _listeningServer = null;
            }
        }
    }

    private void CloseListeningServer()
    {
        lock (_listenerLock)
        {
            // Disposing under the lock keeps the reference from being swapped while it is being
            // closed.
            _listeningServer?.Dispose();
            _listeningServer = null;
        }
    }

    private async Task HandleConnectionAsync(ConnectionState state, CancellationToken stopToken)
    {
        // Handshake, replay, request reads and responses for one accepted connection all run in
        // this method, and its finally block is the single cleanup path.
        var stream = state.Stream;
        var connectionId = state.Id;
        try
        {
            // Handshake is the first frame on every accepted connection.
            var instanceId = Guid.NewGuid().ToString("N");
            // Each connection gets its own random nonce in the handshake payload.
            var handshake = RpcEnvelopeExtensions.WithParams(
                Guid.NewGuid().ToString("N"),
                "event",
                "ipc.handshake",
                new HandshakeParams(instanceId),
                s_camelOptions);
            // The test hook and the handshake write share one deadline made of the write timeout
            // and the stop token.
            using (var handshakeWriteCts = CreateConnectionWriteDeadline(ConnectionWriteTimeout, stopToken))
            {
                var beforeHandshakeWrite = BeforeHandshakeWriteAsync;
                if (beforeHandshakeWrite is not null)
                {
                    await beforeHandshakeWrite(handshakeWriteCts.Token).ConfigureAwait(false);
                }
                // The connection is not yet in _connections, so no broadcast can be written before
                // the handshake.
                await state.WriteFrameAsync(handshake.ToUtf8Bytes(), handshakeWriteCts.Token).ConfigureAwait(false);
            }

            // Broadcasts reach the client only once this returns with the connection admitted.
            await ReplayStateAndPublishConnectionAsync(state, stopToken).ConfigureAwait(false);

            // Read loop. Returns when the client disconnects or stopToken fires.
            while (!stopToken.IsCancellationRequested && stream.IsConnected)
            {
                byte[]? bytes;
                try
                {
                    // Requests are handled one at a time: the next frame is read only after the
                    // previous response is written.
                    bytes = await PipeFrame.ReadAsync(stream, stopToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException ex)
                {
                    _logger.Debug(ex, "LocalIpcServer: connection {ConnectionId} read terminated", connectionId);
                    return;
                }

                if (bytes is null)
                {
                    break; // clean disconnect
                }

                RpcEnvelope request;
                try
                {
                    // A malformed frame is logged and skipped without a response, and the
                    // connection stays open.
                    request = RpcEnvelopeExtensions.FromUtf8Bytes(bytes);
                }
                catch (JsonException ex)
                {
                    _logger.Warning(ex, "LocalIpcServer: malformed envelope on connection {ConnectionId}", connectionId);
                    continue;
                }

                // A failed re-authorisation closes the connection without sending an error frame.
                if (_reauthorizeCommands && !await _securityPolicy.AuthorizeClientAsync(stream, stopToken).ConfigureAwait(false))
                {
                    break;
                }

                var dispatchTask = DispatchAsync(request, stopToken);
                // Records the most recent dispatch on the connection state.
                state.HandlerTask = dispatchTask;
                RpcEnvelope response;
                try
                {
                    // Handler exceptions, including cancellations, become a handler_exception
                    // error envelope that reports only the exception type name, not its message.
                    response = await dispatchTask.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "LocalIpcServer: handler for {Method} threw", request.Method);
                    response = RpcEnvelopeExtensions.WithParams(
                        request.Id,
                        "error",
                        request.Method,
                        new ErrorParams("handler_exception", ex.GetType().FullName ?? "Exception"),
                        s_camelOptions);
                }

                // Responses share the write gate with broadcasts, so they queue behind any frame
                // being written. A failed or timed-out response write ends the connection.
                try
                {
                    using var responseWriteCts = CreateConnectionWriteDeadline(ConnectionWriteTimeout, stopToken);
                    await state.WriteFrameAsync(response.ToUtf8Bytes(), responseWriteCts.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "LocalIpcServer: failed to write response on connection {ConnectionId}", connectionId);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // Catches handshake and replay failures, including write-deadline timeouts, and any
            // unexpected error in the loop.
            _logger.Error(ex, "LocalIpcServer: connection {ConnectionId} terminated unexpectedly", connectionId);
        }
        finally
        {
            // Runs however the connection ends. It leaves the broadcast set first, disposes the
            // stream, releases the slot this connection took in the accept loop, and leaves the
            // accepted set last.
            _connections.TryRemove(connectionId, out _);
            try { state.Dispose(); } catch (Exception ex) { _logger.Debug(ex, "LocalIpcServer: connection state dispose error"); }
            ReleaseConnectionSlot();
            _acceptedConnections.TryRemove(connectionId, out _);
        }
    }

    /// <summary>
    /// Skips Release once DisposeAsync has disposed the semaphore.
    /// </summary>
    private void ReleaseConnectionSlot()
    {
        lock (_connectionSlotsLifetimeLock)
        {
            if (!_connectionSlotsDisposed)
            {
                _connectionSlots.Release();
            }
        }
    }

    /// <summary>
    /// Each pass snapshots state, writes a begin marker and the events under the write gate, then
    /// rechecks the revision. For example, a snapshot at revision 7 that a broadcast moves to 8
    /// during the writes is not admitted; a second pass writes begin 8 and a full replay, then
    /// admits and writes end 8.
    /// </summary>
    private async Task ReplayStateAndPublishConnectionAsync(ConnectionState state, CancellationToken stopToken)
    {
        while (true)
        {
            RpcEnvelope[] replay;
            long revision;
            lock (_replayStateLock)
            {
                replay = BuildReplaySnapshotWithinLock();
                revision = _replayStateRevision;
            }

            // One deadline covers the whole pass, including acquiring the gate and every frame,
            // and each pass gets a fresh one.
            using var replayWriteCts = CreateConnectionWriteDeadline(ConnectionWriteTimeout, stopToken);
            // Holding the gate across the pass keeps other frames from interleaving with the
            // replay.
            await state.AcquireWriteAsync(replayWriteCts.Token).ConfigureAwait(false);
            try
            {
                await state.WriteFrameWithinLockAsync(
                    CreateReplayMarker("ipc.replay.begin", revision).ToUtf8Bytes(),
                    replayWriteCts.Token).ConfigureAwait(false);

                foreach (var envelope in replay)
                {
                    var beforeReplayEventWrite = BeforeReplayEventWriteAsync;
                    if (beforeReplayEventWrite is not null)
                    {
                        await beforeReplayEventWrite(revision, envelope, replayWriteCts.Token).ConfigureAwait(false);
                    }

                    await state.WriteFrameWithinLockAsync(
                        envelope.ToUtf8Bytes(),
                        replayWriteCts.Token).ConfigureAwait(false);
                }

                // Re-check the shared revision before admitting the connection to the broadcast
                // fan-out. If state changed after the snapshot was taken, replay again from the
                // latest revision until the final revision is admitted.
                var admitted = false;
                lock (_replayStateLock)
                {
                    if (revision == _replayStateRevision)
                    {
                        // Admission happens while the gate is still held. A broadcast that
                        // includes this connection waits for the gate, so the end marker is
                        // written before it.
                        _connections[state.Id] = state;
                        admitted = true;
                    }
                }

                if (!admitted)
                {
                    // The continue still runs the finally block, so the gate is released between
                    // passes.
                    continue;
                }

                // If this write fails, the connection is already admitted, and the handler's
                // finally block removes it.
                await state.WriteFrameWithinLockAsync(
                    CreateReplayMarker("ipc.replay.end", revision).ToUtf8Bytes(),
                    replayWriteCts.Token).ConfigureAwait(false);
                break;
            }
            finally
            {
                state.ReleaseWrite();
            }
        }
    }

    /// <summary>
    /// Each marker gets a fresh id and carries the revision of its replay pass.
    /// </summary>
    private static RpcEnvelope CreateReplayMarker(string method, long revision) => RpcEnvelopeExtensions.WithParams(
        Guid.NewGuid().ToString("N"),
        "event",
        method,
        new ReplayMarkerParams(revision),
        s_camelOptions);

    /// <summary>
    /// An unknown method yields an already-completed method_not_found error envelope that echoes
    /// the request id and method.
    /// </summary>
    private Task<RpcEnvelope> DispatchAsync(RpcEnvelope request, CancellationToken ct)
    {
        if (_handlers.TryGetValue(request.Method, out var handler))
        {
            return handler(request, ct);
        }

        var err = RpcEnvelopeExtensions.WithParams(
            request.Id,
            "error",
            request.Method,
            new ErrorParams("method_not_found", $"No handler registered for method '{request.Method}'."),
            s_camelOptions);
        return Task.FromResult(err);
    }

    /// <summary>Handshake payload sent as the first frame on every accepted connection.</summary>
    private sealed record HandshakeParams(string Nonce);

    /// <summary>
    /// Payload of the ipc.replay.begin and ipc.replay.end markers, holding the revision of that
    /// pass.
    /// </summary>
    private sealed record ReplayMarkerParams(long Revision);

    /// <summary>Generic error payload for unknown methods or server-side handler failures.</summary>
    private sealed record ErrorParams(string Code, string Message);

    /// <summary>Per-connection state tracked by the server so it can produce deterministic shutdown drains.</summary>
    private sealed class ConnectionState : IDisposable
    {
        /// <summary>
        /// Single-entry gate that serialises frame writes from broadcasts, responses and replay so
        /// frames never interleave on the pipe.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        /// <summary>
        /// An int rather than a bool so Interlocked.Exchange can make disposal happen once.
        /// </summary>
        private int _disposed;

        public ConnectionState(Guid id, NamedPipeServerStream stream)
        {
            Id = id;
            Stream = stream;
        }

        public Guid Id { get; }

        public NamedPipeServerStream Stream { get; }

        /// <summary>Tracks the most recent dispatch task started on this connection.</summary>
        public Task HandlerTask { get; set; } = Task.CompletedTask;

        /// <summary>Tracks the accepted connection's detached lifetime; shutdown awaits it.</summary>
        public Task ConnectionTask { get; set; } = Task.CompletedTask;

        /// <summary>
        /// The gate is acquired outside the try block, so a cancelled wait throws without a
        /// matching Release.
        /// </summary>
        public async Task WriteFrameAsync(ReadOnlyMemory<byte> payload, CancellationToken ct)
        {
            await AcquireWriteAsync(ct).ConfigureAwait(false);
            try
            {
                await WriteFrameWithinLockAsync(payload, ct).ConfigureAwait(false);
            }
            finally
            {
                ReleaseWrite();
            }
        }

        /// <summary>
        /// For multi-frame sequences, callers pair this with ReleaseWrite and write through
        /// WriteFrameWithinLockAsync in between.
        /// </summary>
        public Task AcquireWriteAsync(CancellationToken ct) => _writeLock.WaitAsync(ct);

        public Task WriteFrameWithinLockAsync(ReadOnlyMemory<byte> payload, CancellationToken ct) =>
            PipeFrame.WriteAsync(Stream, payload, ct);

        public void ReleaseWrite() => _writeLock.Release();

        public void Dispose()
        {
            // Eviction, StopAsync and the handler's finally block may all call Dispose; only the
            // first call disposes the stream.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }
            Stream.Dispose();
        }
    }
}
