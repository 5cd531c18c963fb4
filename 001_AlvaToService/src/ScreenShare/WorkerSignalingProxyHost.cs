using Microsoft.Extensions.Hosting;

namespace AlvaTo.Service.ScreenShare;

/// <summary>
/// <see cref="WorkerSignalingProxy"/> 를 Host 수명에 묶는 가벼운 hosted service.
///
/// 프록시 자체는 생성 시 WorkerPipeServer.MessageReceived 이벤트를 구독하므로(Worker 가 보낸
/// 시그널링 RPC 를 받으면 SFU 로 릴레이), Host 가 생성한 뒤 반드시 이 서비스를 한 번 해석해야
/// 구독이 살아난다 — 등록만으로는 생성자가 호출되지 않아 릴레이가 동작하지 않는다.
/// </summary>
public sealed class WorkerSignalingProxyHost : IHostedService
{
    /// <summary>
    /// The only reference the host needs. Constructing the proxy is what subscribes it.
    /// </summary>
    private readonly WorkerSignalingProxy _proxy;

    public WorkerSignalingProxyHost(WorkerSignalingProxy proxy)
    {
        ArgumentNullException.ThrowIfNull(proxy);
        _proxy = proxy;
    }

    /// <summary>
    /// Resolving this hosted service forces the proxy to be constructed and subscribed to the pipe.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _ = _proxy; // 생성자가 구독한 MessageReceived 핸들러의 수명을 유지하는 데 충분하다.
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
