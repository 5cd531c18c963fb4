using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Ipc;

/// <summary>
/// Carries the service's in-process events to the pipe: every envelope of kind <c>event</c>
/// published on the <see cref="IEventBus"/> (guard blocks, tamper.process.blocked, behaviour
/// matches, check-in completion, …) is broadcast to the IPC clients unchanged.
/// </summary>
/// <remarks>
/// Events that other classes broadcast on the pipe themselves (mode.changed, policy.updated,
/// screen.lock.changed, media.streamQuality, the proctoring.* session, timer, warning and web-control
/// events, consent.updated, screenshare.stats) are not published on the bus, so none reaches a
/// client twice.
/// </remarks>
public sealed class EventBusIpcForwarder : IHostedService
{
    private readonly IEventBus _events;
    private readonly ILocalIpcServer _ipc;
    private readonly ILogger _logger;
    private IDisposable? _subscription;

    /// <summary>Creates the forwarder between the shared event bus and IPC server.</summary>
    public EventBusIpcForwarder(IEventBus events, ILocalIpcServer ipc, ILogger logger)
    {
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _logger = logger?.ForContext<EventBusIpcForwarder>() ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _subscription ??= _events.Subscribe(ForwardAsync);
        _logger.Information("EventBusIpcForwarder: bus events forwarded to pipe {PipeName}", _ipc.PipeName);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _subscription?.Dispose();
        _subscription = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only events are forwarded; a failing broadcast is logged by the bus, which goes on with its
    /// other subscribers.
    /// </summary>
    private Task ForwardAsync(RpcEnvelope envelope, CancellationToken ct) =>
        envelope.Kind == "event" ? _ipc.BroadcastEventAsync(envelope, ct) : Task.CompletedTask;
}
