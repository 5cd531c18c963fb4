namespace AlvaTo.Student.UI.Checkin.Typing;

/// <summary>Median and MAD over a sample list, the statistics every check-in baseline uses.</summary>
public static class BaselineStatistics
{
    /// <summary>
    /// For 10, 20, 30, 40, 1000 the median is 30 and the MAD (median of |x - 30|) is 10. An empty
    /// list gives zeros.
    /// </summary>
    public static BaselineMetric Build(string metricName, IReadOnlyList<double> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        if (samples.Count == 0) return new BaselineMetric(metricName, 0, 0, 0);
        var median = Median(samples);
        var mad = Median(samples.Select(sample => Math.Abs(sample - median)).ToArray());
        return new BaselineMetric(metricName, median, mad, samples.Count);
    }

    private static double Median(IReadOnlyList<double> values)
    {
        var sorted = values.OrderBy(value => value).ToArray();
        var middle = sorted.Length / 2;
        return sorted.Length % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
    }
}
