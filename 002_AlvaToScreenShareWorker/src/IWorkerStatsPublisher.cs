using AlvaTo.ScreenShare.Worker.Commands;

namespace AlvaTo.ScreenShare.Worker;

/// <summary>
/// Worker 의 WebRTC stats 주기 publish 인터페이스.
/// </summary>
public interface IWorkerStatsPublisher
{
    /// <summary>
    /// Called periodically with one stats snapshot; honour ct to stop publishing.
    /// </summary>
    Task PublishAsync(StatsSnapshot snapshot, CancellationToken ct);
}
