using AlvaTo.Common.Checkin;

namespace AlvaTo.Service.Checkin;

/// <summary>
/// Turns the check-in calibration of the current session into personal thresholds and evidence.
/// The voice metrics are measured while the student stays quiet, so a voice threshold sits above
/// that room level: median plus two robust standard deviations (1.4826 × MAD), as the learned
/// threshold is mean plus two standard deviations. Without a matching metric nothing is returned
/// and the sensors keep their own defaults.
/// </summary>
public sealed class CheckinCalibratedThresholdProvider
{
    /// <summary>Scales a MAD to the standard deviation of a normal distribution.</summary>
    private const double MadToStandardDeviation = 1.4826;
    /// <summary>The default RMS voice threshold of the voice policy; a calibration never goes below it.</summary>
    private const double MinimumVoiceRms = 0.06;
    /// <summary>The lowest spectrum threshold the browser-voice policy accepts.</summary>
    private const double MinimumSpectrumByteRms = 25;

    private readonly CheckinCalibrationStore _store;

    public CheckinCalibratedThresholdProvider(CheckinCalibrationStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    /// <summary>Voice threshold on the 0..1 PCM RMS scale, from a "normalized_pcm_rms" voice metric.</summary>
    public bool TryGetVoiceThreshold(out double threshold)
        => TryGetQuietThreshold("normalized_pcm_rms", MinimumVoiceRms, 1, out threshold);

    /// <summary>Voice threshold on the 0..255 spectrum scale, from a "byte_frequency_rms" voice metric.</summary>
    public bool TryGetSpectrumVoiceThreshold(out double threshold)
        => TryGetQuietThreshold("byte_frequency_rms", MinimumSpectrumByteRms, 255, out threshold);

    /// <summary>
    /// Compares one burst's mean key interval with the calibrated inter-key interval as a robust z
    /// score. Returns null without a keyboard calibration, or when its spread is zero and no score
    /// can be formed.
    /// </summary>
    public CheckinKeyboardCalibrationEvidence? CreateKeyboardEvidence(
        double intervalMs, int intervalSampleCount, DateTimeOffset observedAt)
    {
        if (!double.IsFinite(intervalMs) || intervalMs <= 0 || intervalSampleCount < 1)
            return null;
        var snapshot = _store.Current;
        var metric = Find(snapshot, "keyboard", "inter_key_interval", "ms");
        if (snapshot is null || metric is null || metric.Mad <= 0)
            return null;
        var z = (intervalMs - metric.Median) / (MadToStandardDeviation * metric.Mad);
        return new CheckinKeyboardCalibrationEvidence(
            intervalMs,
            z,
            intervalSampleCount,
            observedAt,
            snapshot.Version,
            metric.SampleCount,
            snapshot.CalibratedAt,
            snapshot.AlgorithmId,
            snapshot.PolicyVersion,
            $"{snapshot.PolicyVersion}:{snapshot.CalibratedAt.ToUnixTimeMilliseconds()}",
            snapshot.RuntimeVersion);
    }

    private bool TryGetQuietThreshold(string unit, double minimum, double maximum, out double threshold)
    {
        threshold = 0;
        var metric = Find(_store.Current, "voice", "voice_rms", unit);
        if (metric is null)
            return false;
        threshold = Math.Clamp(metric.Median + 2 * MadToStandardDeviation * metric.Mad, minimum, maximum);
        return true;
    }

    private static CheckinCalibrationMetric? Find(
        CheckinCalibrationSnapshot? snapshot, string channel, string name, string unit)
        => snapshot?.Metrics.FirstOrDefault(m =>
            m.Channel == channel && m.MetricName == name && m.Unit == unit);
}
