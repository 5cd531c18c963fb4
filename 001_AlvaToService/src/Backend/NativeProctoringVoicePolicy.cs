/*
 * Detects sustained voice activity from a stream of audio RMS samples and reports it once per
 * episode. Observe keeps a 60-second window of throttled samples and returns an observation once
 * enough of them exceed a threshold. Invalid, stale, out-of-order or gapped input clears the state
 * through Reset, and so does a threshold change.
 */
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier2;

namespace AlvaTo.Service.Backend;

public sealed class NativeProctoringVoicePolicy
{
    private readonly List<VoiceActivityRawEvent> _window = [];
    private bool _reported;
    private DateTimeOffset? _lastSampleAt;
    private DateTimeOffset? _lastObservedAt;
    private double? _effectiveThreshold;

    public NativeProctoringSensorObservation? Observe(
        VoiceActivityRawEvent sample,
        DateTimeOffset now,
        double? calibratedThreshold = null)
    {
        ArgumentNullException.ThrowIfNull(sample);
        // Each sample needs a finite RMS within 0..1, a timestamp not in the future and under 2
        // seconds old, and no step back from the last observed timestamp; any breach clears all
        // state.
        if (!double.IsFinite(sample.Rms) || sample.Rms is < 0 or > 1 ||
            sample.Timestamp > now || now - sample.Timestamp >= TimeSpan.FromSeconds(2) ||
            (_lastObservedAt is { } previousSample && sample.Timestamp < previousSample))
        {
            Reset();
            return null;
        }

        // A gap of 2 seconds or more restarts the window, but the current sample is still used.
        if (_lastObservedAt is { } lastObserved && sample.Timestamp - lastObserved >= TimeSpan.FromSeconds(2))
        {
            Reset();
        }

        double threshold = calibratedThreshold is >= 0 and <= 1 && double.IsFinite(calibratedThreshold.Value)
            ? calibratedThreshold.Value
            : 0.06;
        if (_effectiveThreshold is { } previousThreshold && previousThreshold != threshold) Reset();
        _effectiveThreshold = threshold;
        _lastObservedAt = sample.Timestamp;
        // _lastObservedAt is updated before this throttle, so a sample within 500 ms of the last
        // kept one still counts for the ordering and gap checks but stays out of the window.
        if (_lastSampleAt is { } last && sample.Timestamp - last < TimeSpan.FromMilliseconds(500)) return null;
        _lastSampleAt = sample.Timestamp;
        DateTimeOffset cutoff = now - TimeSpan.FromSeconds(60);
        _window.RemoveAll(value => value.Timestamp < cutoff);
        _window.Add(sample);
        // Example: 10 samples with 3 above the threshold give 0.30, which is not enough; 4 give
        // 0.40 and report. A window of identical RMS values never reports. Clearing _reported here
        // re-arms the next report.
        if (_window.Count < 10 || !_window.Any(value => value.Rms != _window[0].Rms) ||
            (double)_window.Count(value => value.Rms > threshold) / _window.Count <= 0.30)
        {
            _reported = false;
            return null;
        }

        if (_reported) return null;
        _reported = true;
        return new("VOICE_DETECTED", "windows_native.audio", sample.Timestamp,
            new { message = "Voice activity observed over a measured audio window." });
    }

    public void Reset()
    {
        _window.Clear();
        _reported = false;
        _lastSampleAt = null;
        _lastObservedAt = null;
        _effectiveThreshold = null;
    }
}
