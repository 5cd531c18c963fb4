/*
 * Drives a start-of-exam countdown from pipe events. Session-state events track which session is
 * waiting and which has finished, and mode changes end the wait. A timer-changed cue of 1 to 60
 * seconds starts a countdown for the waiting current session. A 100 ms timer recomputes whole
 * seconds left from a monotonic timestamp and cancels when time runs out, the pipe drops or
 * reconnects, or the session stops being current. Values reach the render callback through the
 * dispatch delegate, with null meaning hide, and one lock guards event handling, ticks and
 * dispatched renders.
 */
using System.Text.Json;
using AlvaTo.Common.Ipc;

namespace AlvaTo.Student.UI.Notifications;

public sealed class ProctoringStartCountdownController : IDisposable
{
    private readonly IPipeClient _pipe;
    private readonly Action<Action> _dispatch;
    private readonly Action<int?> _render;
    private readonly Func<JsonElement, bool> _isCurrentSession;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private IDisposable? _subscription;
    private ITimer? _timer;
    /// <summary>
    /// Set when a session reports waiting; a countdown cue is accepted only for this session.
    /// </summary>
    private string? _waitingSession;
    /// <summary>
    /// The session that has left waiting or ended. A later waiting report for it does not start a
    /// new wait.
    /// </summary>
    private string? _finishedSession;
    /// <summary>
    /// Envelope id of the last accepted cue, so a repeated delivery of the same cue does not
    /// restart the countdown.
    /// </summary>
    private string? _cueId;
    /// <summary>
    /// Handshake nonce captured when a cue is accepted. A different nonce later means the pipe
    /// reconnected, and the countdown is cancelled.
    /// </summary>
    private string? _connectionNonce;
    private JsonElement _cue;
    private long _startedAt;
    private int _seconds;
    /// <summary>
    /// Last value handed to Publish. Null means nothing is shown, and it also tells Tick that no
    /// countdown is running.
    /// </summary>
    private int? _shownSeconds;
    /// <summary>
    /// Incremented for each published value, so a dispatched render that a newer one has overtaken
    /// does nothing.
    /// </summary>
    private long _revision;
    private bool _disposed;

    public ProctoringStartCountdownController(
        IPipeClient pipe,
        Action<Action> dispatch,
        Action<int?> render,
        Func<JsonElement, bool> isCurrentSession,
        TimeProvider? time = null)
    {
        _pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
        _dispatch = dispatch ?? throw new ArgumentNullException(nameof(dispatch));
        _render = render ?? throw new ArgumentNullException(nameof(render));
        _isCurrentSession = isCurrentSession ?? throw new ArgumentNullException(nameof(isCurrentSession));
        _time = time ?? TimeProvider.System;
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_timer is not null)
        {
            throw new InvalidOperationException("Countdown already started.");
        }
        // The timer is created disarmed. It must exist before subscribing, because an incoming cue
        // arms it through _timer.
        _timer = _time.CreateTimer(_ => Tick(), null, System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        _subscription = _pipe.SubscribeEvents(new Observer(this));
    }

    private void Receive(RpcEnvelope envelope)
    {
        lock (_gate)
        {
            if (_disposed || envelope.Kind != "event")
            {
                return;
            }
            var payload = envelope.Params;
            var sessionId = Text(payload, "sessionId");

            if (envelope.Method == "proctoring.session-state.changed")
            {
                var state = Text(payload, "state");
                if (sessionId is null || state is null)
                {
                    return;
                }
                // A waiting report for a new session cancels any countdown for the previous
                // session and forgets its cue id. A repeat report for the same session keeps the
                // running countdown.
                if (state == "waiting" && !SameSession(sessionId, _finishedSession) && _isCurrentSession(payload))
                {
                    if (!SameSession(sessionId, _waitingSession))
                    {
                        Cancel();
                        _cueId = null;
                    }
                    _waitingSession = sessionId;
                    return;
                }
                // Any other state, or a waiting report for a finished or non-current session, ends
                // the wait. This happens only if the report concerns the waiting session or the
                // current one.
                if (SameSession(sessionId, _waitingSession) || _isCurrentSession(payload))
                {
                    _finishedSession = sessionId;
                    _waitingSession = null;
                    Cancel();
                }
                return;
            }

            if (envelope.Method == "mode.changed")
            {
                var reason = Text(payload, "reason");
                if (Text(payload, "newMode") == "Proctoring" || reason == "proctoring:qa-force-end")
                {
                    // Falls back to the event's own session id when nothing is waiting; that id
                    // may be null.
                    _finishedSession = _waitingSession ?? sessionId;
                    _waitingSession = null;
                    Cancel();
                }
                return;
            }

            int seconds = 0;
            var valid = envelope.Method == "proctoring.timer.changed"
                && Text(payload, "kind") == "start-countdown"
                && sessionId is not null
                && SameSession(sessionId, _waitingSession)
                && _isCurrentSession(payload)
                && envelope.Id != _cueId
                && payload.TryGetProperty("value", out var valueElement)
                && valueElement.ValueKind == JsonValueKind.Number
                && valueElement.TryGetInt32(out seconds)
                && seconds is >= 1 and <= 60;
            if (!valid)
            {
                return;
            }

            _cueId = envelope.Id;
            // Clone keeps the payload usable after the envelope's JSON document is released, since
            // Tick and the dispatched renders check it later.
            _cue = payload.Clone();
            _connectionNonce = _pipe.HandshakeNonce;
            _seconds = seconds;
            _startedAt = _time.GetTimestamp();
            Publish(seconds);

            // Fires every 100 ms. Example: a 10-second cue shows 10. At 0.35 s the remainder is
            // 9.65, which still rounds up to 10 and is not republished. At 1.05 s the window shows
            // 9, and once 10 s have passed Cancel hides it.
            _timer!.Change(TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));
        }
    }

    private void Tick()
    {
        lock (_gate)
        {
            if (_disposed || _shownSeconds is null)
            {
                return;
            }
            // Losing the connection, a reconnect with a new nonce, or the session no longer being
            // current also drops the waiting session. The same wait then cannot restart a
            // countdown until a new waiting report arrives.
            if (!_pipe.IsConnected || _pipe.HandshakeNonce != _connectionNonce || !_isCurrentSession(_cue))
            {
                _waitingSession = null;
                Cancel();
                return;
            }
            var remaining = _seconds - _time.GetElapsedTime(_startedAt).TotalSeconds;
            // Natural expiry only cancels; the waiting session stays recorded.
            if (remaining <= 0)
            {
                Cancel();
                return;
            }
            Publish((int)Math.Ceiling(remaining));
        }
    }

    /// <summary>
    /// Disarms the timer and hides the countdown; Publish skips the render if it is already hidden.
    /// </summary>
    private void Cancel()
    {
        _timer?.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        Publish(null);
    }

    private void Publish(int? value)
    {
        // Unchanged values are not dispatched again, which keeps 100 ms ticks from rendering the
        // same second ten times.
        if (_shownSeconds == value)
        {
            return;
        }
        _shownSeconds = value;
        var revision = ++_revision;
        _dispatch(() =>
        {
            lock (_gate)
            {
                // Stale revisions are dropped. After Dispose only a hide still renders, so
                // disposing still removes a visible countdown. Non-null values are checked again
                // at render time and become a cancel if the connection or session changed since
                // they were queued.
                if (revision != _revision || value is not null && _disposed)
                {
                    return;
                }
                if (value is not null && (!_pipe.IsConnected || _pipe.HandshakeNonce != _connectionNonce || !_isCurrentSession(_cue)))
                {
                    Cancel();
                    return;
                }
                _render(value);
            }
        });
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Cancel();
            _timer?.Dispose();
            _timer = null;
            _subscription?.Dispose();
            _subscription = null;
        }
    }

    /// <summary>
    /// Returns the property's string value, or null when the payload is not an object, lacks the
    /// property, or holds a non-string.
    /// </summary>
    private static string? Text(JsonElement payload, string name)
        => payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

    /// <summary>
    /// Case-insensitive ordinal comparison; two nulls compare equal.
    /// </summary>
    private static bool SameSession(string? left, string? right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private sealed class Observer : IObserver<RpcEnvelope>
    {
        private readonly ProctoringStartCountdownController _parent;

        public Observer(ProctoringStartCountdownController parent) => _parent = parent;

        public void OnNext(RpcEnvelope value) => _parent.Receive(value);

        /// <summary>
        /// Errors and completion both dispose the controller, which hides any countdown and stops
        /// the timer.
        /// </summary>
        public void OnError(Exception error) => _parent.Dispose();

        public void OnCompleted() => _parent.Dispose();
    }
}
