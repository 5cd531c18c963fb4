namespace AlvaTo.Student.UI;

/// <summary>Stats of one simulcast layer, as the worker's LayerStats reports them.</summary>
public sealed record LayerStat(
    string Rid,
    long WindowBytes,
    double Fps);
