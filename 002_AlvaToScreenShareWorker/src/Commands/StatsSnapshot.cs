/*
 * Immutable records form one stats snapshot: totals, an optional RTT, the current layer, per-layer
 * figures and, optionally, the ICE route.
 */
namespace AlvaTo.ScreenShare.Worker.Commands;

/// <summary>
/// Worker 運行時統計快照。
/// </summary>
public sealed record StatsSnapshot(
    DateTimeOffset At,
    double WindowSeconds,
    long TotalBytesSent,
    int? RttMs,
    string CurrentLayer,
    IReadOnlyList<LayerStats> Layers,
    IceRouteStats? IceRoute = null);

/// <summary>
/// Every field except UsesHostCandidate may be null.
/// </summary>
public sealed record IceRouteStats(
    string? LocalCandidateType,
    string? RemoteCandidateType,
    string? Protocol,
    string? LocalNetworkType,
    string? State,
    bool UsesHostCandidate);

/// <summary>
/// Rid identifies the layer.
/// </summary>
public sealed record LayerStats(
    string Rid,
    long BytesSent,
    long WindowBytes,
    double Fps,
    long Frames);
