namespace AlvaTo.Student.UI.Checkin.Typing;

/// <summary>A robust baseline of one measured quantity: median and median absolute deviation.</summary>
public sealed record BaselineMetric(string MetricName, double Median, double Mad, int SampleCount);
