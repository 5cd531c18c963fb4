using AlvaTo.ScreenShare.Worker.Ipc;

namespace AlvaTo.ScreenShare.Worker.Commands;

/// <summary>
/// <see cref="IWorkerStatsPublisher"/> 구현 — Rust DTO <c>WorkerStatsPayload</c> 미러.
///
/// <para>
/// Rust 측 wrapper 가 <c>roomId</c> 를 stats 콜백에 덧붙이므로 본 publisher 는 snapshot 의 통계 필드만
/// 채운다 (roomId 는 Worker 가 보내지 않음).
/// </para>
/// </summary>
public sealed class PipeStatsPublisher : IWorkerStatsPublisher
{
    /// <summary>worker → host 통지 method 이름.</summary>
    public const string Method = "worker.stats";

    private readonly WorkerPipeClient _pipe;

    /// <summary>stats publisher — Pipe 가 연결된 동안에만 송신.
    /// host 가 pipe 를 닫았으면 best-effort 무동작 (다음 sample 에서 다시 시도).</summary>
    public PipeStatsPublisher(WorkerPipeClient pipe)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        _pipe = pipe;
    }

    public Task PublishAsync(StatsSnapshot snapshot, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // When the pipe is disconnected the snapshot is dropped, not queued. The host simply
        // misses that window's data.
        if (!_pipe.IsConnected)
        {
            // host 와 연결되지 않음 — 다음 sample 에서 다시 시도. 본 도메인은 best-effort.
            return Task.CompletedTask;
        }

        var dto = new StatsEventPayload(
            At: snapshot.At,
            WindowSeconds: snapshot.WindowSeconds,
            TotalBytesSent: snapshot.TotalBytesSent,
            RttMs: snapshot.RttMs,
            CurrentLayer: snapshot.CurrentLayer,
            Layers: snapshot.Layers,
            IceRoute: snapshot.IceRoute);
        // Failures from the send are not caught here; they go to the caller through the returned
        // task.
        return _pipe.SendEventAsync(Method, dto, ct);
    }
}

/// <summary>worker.stats 이벤트 페이로드 — Rust <c>WorkerStatsPayload</c> DTO 1:1.</summary>
/// <param name="IceRoute">ICE 경로(relay/P2P). 경로를 확정하지 못했으면 null.</param>
public sealed record StatsEventPayload(
    System.DateTimeOffset At,
    double WindowSeconds,
    long TotalBytesSent,
    int? RttMs,
    string? CurrentLayer,
    IReadOnlyList<LayerStats> Layers,
    IceRouteStats? IceRoute = null);
