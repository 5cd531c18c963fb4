using AlvaTo.Common.Ipc;
using Serilog;

namespace AlvaTo.Common.Events;

/// <summary>
/// Concrete <see cref="IEventBus"/> that dispatches each published <see cref="RpcEnvelope"/>
/// to every subscriber registered in the same process.
/// </summary>
/// <remarks>
/// <para>
/// Subscriber exceptions are caught and logged via the constructor-injected Serilog logger; one
/// misbehaving subscriber MUST NOT break the broadcast loop or surface an exception to the
/// publisher. Subscriptions are snapshot-iterated, so Subscribe/Dispose during dispatch is safe
/// (the change applies on the next publish).
/// </para>
/// </remarks>
public sealed class InProcessEventBus : IEventBus
{
    private readonly ILogger _logger;
    private readonly object _subscribersLock = new();
    private List<Func<RpcEnvelope, CancellationToken, Task>> _subscribers = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="InProcessEventBus"/> class.
    /// </summary>
    /// <param name="logger">Serilog logger used to log subscriber-handler exceptions.</param>
    public InProcessEventBus(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task PublishAsync(RpcEnvelope envelope, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // Copy-on-write list: writers swap in a new list under the lock and never mutate the old
        // one, so the snapshot can be iterated without holding the lock.
        List<Func<RpcEnvelope, CancellationToken, Task>> snapshot;
        lock (_subscribersLock)
        {
            snapshot = _subscribers;
        }

        foreach (Func<RpcEnvelope, CancellationToken, Task> handler in snapshot)
        {
            try
            {
                // Handlers run one at a time in subscription order; a slow handler delays every
                // later one.
                await handler(envelope, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // One subscriber MUST NOT break the broadcast loop. Encapsulation boundary:
                // a misbehaving subscriber logs an exception; siblings keep flowing.
                _logger.Warning(ex, "InProcessEventBus: subscriber threw on event {Method} (id {Id})", envelope.Method, envelope.Id);
            }
        }
    }

    /// <inheritdoc />
    public IDisposable Subscribe(Func<RpcEnvelope, CancellationToken, Task> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (_subscribersLock)
        {
            // Builds a fresh list rather than adding in place, because a publish may be
            // enumerating the current one.
            var updated = new List<Func<RpcEnvelope, CancellationToken, Task>>(_subscribers.Count + 1);
            updated.AddRange(_subscribers);
            updated.Add(handler);
            _subscribers = updated;
        }

        return new Subscription(this, handler);
    }

    private void Unsubscribe(Func<RpcEnvelope, CancellationToken, Task> handler)
    {
        lock (_subscribersLock)
        {
            var updated = new List<Func<RpcEnvelope, CancellationToken, Task>>(_subscribers.Count);
            foreach (var candidate in _subscribers)
            {
                // Reference equality removes every entry holding this same delegate instance, so
                // subscribing one delegate twice and disposing either subscription removes both.
                if (!ReferenceEquals(candidate, handler))
                {
                    updated.Add(candidate);
                }
            }

            _subscribers = updated;
        }
    }

    private sealed class Subscription : IDisposable
    {
        private readonly InProcessEventBus _bus;
        private readonly Func<RpcEnvelope, CancellationToken, Task> _handler;
        /// <summary>
        /// Not synchronized: concurrent Dispose calls may both unsubscribe, which only repeats a
        /// harmless removal.
        /// </summary>
        private bool _disposed;

        public Subscription(InProcessEventBus bus, Func<RpcEnvelope, CancellationToken, Task> handler)
        {
            _bus = bus;
            _handler = handler;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _bus.Unsubscribe(_handler);
        }
    }
}
