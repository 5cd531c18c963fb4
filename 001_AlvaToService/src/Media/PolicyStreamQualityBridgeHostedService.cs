/*
 * Binds the bridge to the host lifetime: StartAsync attaches it, StopAsync detaches it, and
 * Dispose disposes it once.
 */
using Microsoft.Extensions.Hosting;

namespace AlvaTo.Service.Media;

public sealed class PolicyStreamQualityBridgeHostedService : IHostedService, IDisposable
{
    private readonly PolicyStreamQualityBridge _bridge;
    private bool _disposed;

    public PolicyStreamQualityBridgeHostedService(PolicyStreamQualityBridge bridge)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        _bridge = bridge;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _bridge.Attach();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _bridge.Detach();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Disposing the bridge also detaches it, so the subscription ends even if StopAsync never
        // ran.
        _bridge.Dispose();
    }
}
