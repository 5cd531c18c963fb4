using AlvaTo.Common.Ipc;

namespace AlvaTo.Student.UI.Bootstrap;

/// <summary>
/// Ties policy state to one pipe connection: events are handed to the UI dispatcher, and when the
/// connection drops the state is released; when a new connection (a new handshake nonce) appears
/// the state is replaced before that connection's first event is applied.
/// </summary>
public sealed class ConnectionScopedPolicySubscription : IDisposable
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(1);

    private readonly IPipeClient _pipe;
    private readonly IUiDispatcher _dispatcher;
    private readonly Action<RpcEnvelope> _onEvent;
    private readonly Action _release;
    private readonly Action _replaceConnection;
    private readonly IDisposable _subscription;
    private readonly ITimer _timer;
    private readonly object _gate = new();
    private string? _nonce;
    private bool _connected;
    private bool _disposed;

    /// <param name="replaceConnection">Runs on a new connection; <paramref name="release"/> when null.</param>
    public ConnectionScopedPolicySubscription(
        IPipeClient pipe,
        IUiDispatcher dispatcher,
        Action<RpcEnvelope> onEvent,
        Action release,
        TimeProvider? timeProvider = null,
        Action? replaceConnection = null)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(onEvent);
        ArgumentNullException.ThrowIfNull(release);
        _pipe = pipe;
        _dispatcher = dispatcher;
        _onEvent = onEvent;
        _release = release;
        _replaceConnection = replaceConnection ?? release;
        _connected = pipe.IsConnected;
        _nonce = _connected ? pipe.HandshakeNonce : null;
        _subscription = pipe.SubscribeEvents(new Observer(this));
        _timer = (timeProvider ?? TimeProvider.System).CreateTimer(
            _ => CheckConnection(), null, CheckInterval, CheckInterval);
    }

    private void OnNext(RpcEnvelope envelope)
    {
        CheckConnection();
        _dispatcher.Post(() =>
        {
            if (!_disposed) _onEvent(envelope);
        });
    }

    /// <summary>
    /// Compares the pipe with what was last seen and posts a release on disconnect, or a
    /// replacement on a new handshake nonce.
    /// </summary>
    private void CheckConnection()
    {
        Action? action = null;
        lock (_gate)
        {
            if (_disposed) return;
            var nonce = _pipe.HandshakeNonce;
            var connected = _pipe.IsConnected;
            if (nonce is not null && _nonce is not null && nonce != _nonce)
            {
                action = _replaceConnection;
            }
            else if (_connected && !connected)
            {
                action = _release;
            }
            _nonce = nonce ?? _nonce;
            _connected = connected;
        }
        if (action is not null)
        {
            _dispatcher.Post(() =>
            {
                if (!_disposed) action();
            });
        }
    }

    /// <summary>Stops the timer and the event subscription.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        _timer.Dispose();
        _subscription.Dispose();
    }

    private sealed class Observer(ConnectionScopedPolicySubscription owner) : IObserver<RpcEnvelope>
    {
        public void OnNext(RpcEnvelope value) => owner.OnNext(value);

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}
