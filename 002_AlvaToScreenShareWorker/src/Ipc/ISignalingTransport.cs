namespace AlvaTo.ScreenShare.Worker.Ipc;

/// <summary>
/// Worker 가 Master 에게 unsolicited 메시지(예: stats-report) 를 보낼 때 사용하는 transport.
/// </summary>
public interface ISignalingTransport
{
    /// <summary>
    /// Sends an unsolicited message by method name and returns the reply, possibly null.
    /// </summary>
    Task<object?> SendAsync(string method, object? payload, CancellationToken ct);
}
