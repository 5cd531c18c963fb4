using Microsoft.Extensions.Hosting;

namespace AlvaTo.Service.Media;

/// <summary>
/// <c>media.streamQuality</c> 브로드캐스트를 StreamQualityController 부착·해제
/// 라이프사이클에 결합하는 호스트 서비스. StreamQualityIpcBroadcaster는 의도적으로 자체 Attach/Detach만
/// 노출하므로 자동 시작을 위해 본 어댑터가 IHostedService 형태를 제공한다.
/// </summary>
public sealed class StreamQualityIpcBroadcasterHostedService : IHostedService, IDisposable
{
    private readonly StreamQualityIpcBroadcaster _broadcaster;
    private bool _disposed;

    public StreamQualityIpcBroadcasterHostedService(StreamQualityIpcBroadcaster broadcaster)
    {
        ArgumentNullException.ThrowIfNull(broadcaster);
        _broadcaster = broadcaster;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _broadcaster.Attach();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Only unsubscribes. The broadcaster stays usable, so a later StartAsync can attach again.
        _broadcaster.Detach();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Disposes the injected broadcaster. Any later Attach on that instance throws
        // ObjectDisposedException.
        _broadcaster.Dispose();
    }
}
