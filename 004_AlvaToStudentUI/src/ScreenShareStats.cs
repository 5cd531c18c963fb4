namespace AlvaTo.Student.UI;

/// <summary>
/// One screenshare.stats event as the service forwards it from the worker: the UI's view of the
/// worker's StatsSnapshot, holding only the fields the tray line reads.
/// </summary>
public sealed record ScreenShareStats(
    double WindowSeconds,
    string? CurrentLayer,
    IReadOnlyList<LayerStat> Layers);
