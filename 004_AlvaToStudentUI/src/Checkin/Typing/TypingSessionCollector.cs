namespace AlvaTo.Student.UI.Checkin.Typing;

/// <summary>
/// Collects the intervals between consecutive keystrokes. A broken sequence (step change) makes
/// the next keystroke start a new run, so the gap between steps is never an interval.
/// </summary>
public sealed class TypingSessionCollector
{
    public const string MetricName = "inter_key_interval";

    private readonly List<double> _intervals = new();
    private double? _lastKeystrokeMs;

    /// <summary>Number of recorded intervals.</summary>
    public int SampleCount => _intervals.Count;

    /// <summary>Records a keystroke at the given time on a monotonic millisecond clock.</summary>
    public void AddKeystroke(double timestampMs)
    {
        if (_lastKeystrokeMs is { } last && timestampMs >= last) _intervals.Add(timestampMs - last);
        _lastKeystrokeMs = timestampMs;
    }

    public void BreakSequence() => _lastKeystrokeMs = null;

    public void ClearAll()
    {
        _intervals.Clear();
        _lastKeystrokeMs = null;
    }

    public BaselineMetric BuildMetric() => BaselineStatistics.Build(MetricName, _intervals);
}
