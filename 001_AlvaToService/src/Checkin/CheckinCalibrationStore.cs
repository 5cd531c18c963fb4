/*
 * Keeps at most one check-in calibration snapshot for the current proctoring session and client.
 * TryApply stores a snapshot only after checking the session, device, consent, timestamp and
 * metric limits. Each read, apply and session-change event first runs ReconcileCore under one
 * lock, which drops the snapshot when the scope, session state, consent or device no longer match.
 * Once the session is seen active or paused, the store freezes: an identical resubmission still
 * reports already_applied, but no new snapshot replaces the stored one. Any consent change
 * discards the snapshot outright.
 */
using AlvaTo.Common.Checkin;
using AlvaTo.Service.Backend;

namespace AlvaTo.Service.Checkin;

using System.Linq;

public sealed class CheckinCalibrationStore : IDisposable
{
    private readonly ProctoringSessionContext _session;
    private readonly MutableConsentProvider _consent;
    private readonly TimeProvider _time;
    /// <summary>
    /// Optional source of the device now in use; when null, submissions are not matched against a
    /// device and a stored snapshot is never dropped for a device change.
    /// </summary>
    private readonly Func<string>? _currentDeviceId;
    private readonly object _gate = new();
    private CheckinCalibrationSnapshot? _current;
    /// <summary>
    /// Consent generation seen when the snapshot was stored; ReconcileCore drops the snapshot once
    /// the provider's generation moves on.
    /// </summary>
    private long _consentGeneration;
    /// <summary>
    /// Set by ReconcileCore while the session is active or paused; blocks new snapshots but still
    /// lets an identical resubmission report already_applied.
    /// </summary>
    private bool _frozen;
    /// <summary>
    /// Session and client the store last observed; a change to either one wipes the snapshot and
    /// the freeze, so nothing carries into a new session.
    /// </summary>
    private string? _scopeSessionId;
    private string? _scopeClientId;
    private bool _disposed;

    public CheckinCalibrationStore(
        ProctoringSessionContext session,
        MutableConsentProvider consent,
        TimeProvider? timeProvider = null,
        Func<string>? currentDeviceId = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(consent);
        _session = session;
        _consent = consent;
        _time = timeProvider ?? TimeProvider.System;
        _currentDeviceId = currentDeviceId;
        // Both providers keep a reference to this store through these handlers until Dispose
        // unsubscribes them.
        _session.Changed += OnSessionChanged;
        _consent.Changed += OnConsentChanged;
    }

    /// <summary>
    /// Reconciles before returning, so a snapshot invalidated since the last event is never handed
    /// out; after Dispose this returns null.
    /// </summary>
    public CheckinCalibrationSnapshot? Current { get { lock (_gate) { ReconcileCore(); return _current; } } }

    public CheckinCalibrationApplyResult TryApply(CheckinSubmission submission)
    {
        ArgumentNullException.ThrowIfNull(submission);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ReconcileCore();
            var session = _session.Current;
            if (session == null || !IsOpen(session.State) || session.SessionId != submission.SessionId || session.ClientId != submission.ClientId)
                return Reject("session_mismatch");
            if (string.IsNullOrWhiteSpace(submission.DeviceId) || submission.DeviceId.Length > 256)
                return Reject("device_required");
            if (_currentDeviceId is not null && submission.DeviceId != _currentDeviceId())
                return Reject("device_mismatch");
            // One consent snapshot serves both this gate and the per-channel filter below, so both
            // see the same flags.
            var consent = _consent.GetSnapshot();
            if (!consent.Consent.BehaviorReporting && !consent.Consent.MicAnalysis)
                return Reject("consent_required");
            var now = _time.GetUtcNow();
            // Accepts calibration times from one day before now to one minute after; with now at
            // 12:00, 12:00:30 passes but 12:02 is rejected.
            if (submission.CalibratedAt == default || submission.CalibratedAt > now.AddMinutes(1) ||
                submission.CalibratedAt < now.AddDays(-1))
                return Reject("invalid_timestamp");
            // Allows up to four metrics, each valid, with no repeated (Channel, MetricName) pair;
            // two keyboard inter_key_interval entries give one distinct pair against a count of
            // two and are rejected.
            if (submission.Metrics == null || submission.Metrics.Count > 4 ||
                submission.Metrics.Any(m => m == null || !ValidMetric(m)) ||
                submission.Metrics.Select(m => (m.Channel, m.MetricName)).Distinct().Count() != submission.Metrics.Count)
                return Reject("invalid_metrics");
            // Metrics with too few samples, or whose channel lacks consent, are dropped rather
            // than rejected; voice needs MicAnalysis and the other channels need
            // BehaviorReporting. Sorting gives a canonical order, so the SequenceEqual check below
            // ignores submission order. Example: keyboard with 40 samples plus voice with 12 under
            // mic consent keeps only voice.
            var safe = submission.Metrics.Where(m => m.SampleCount >= MinimumSamples(m.Channel) &&
                (m.Channel == "voice" ? consent.Consent.MicAnalysis : consent.Consent.BehaviorReporting)).OrderBy(m => m.Channel, StringComparer.Ordinal)
                .ThenBy(m => m.MetricName, StringComparer.Ordinal).ToArray();
            if (safe.Length == 0) return Reject("insufficient_samples");
            // A snapshot from another device is discarded first; when frozen, the switch is
            // reported and nothing new is stored.
            if (_current is not null && _current.DeviceId != submission.DeviceId)
            {
                _current = null;
                if (_frozen) return Reject("device_changed");
            }
            // The same time and filtered metrics count as success without replacing the snapshot,
            // even when frozen; metric equality follows the metric type's Equals.
            if (_current is not null && _current.CalibratedAt == submission.CalibratedAt && _current.Metrics.SequenceEqual(safe))
                return Accepted("already_applied");
            if (_frozen) return Reject("exam_frozen");
            _current = new CheckinCalibrationSnapshot(
                1,
                "median-mad-v1",
                "native-checkin-session-v1",
                submission.SessionId,
                submission.ClientId,
                submission.DeviceId,
                submission.CalibratedAt,
                Array.AsReadOnly(safe),
                "native-normalized-pcm-rms-v1");
            _consentGeneration = consent.Generation;
            return Accepted("applied");
        }
    }

    public void Reconcile()
    {
        lock (_gate) ReconcileCore();
    }

    public void Clear()
    {
        lock (_gate) { _current = null; _frozen = false; }
    }

    /// <summary>
    /// Caller must hold _gate. The order matters. A scope change resets everything. A closed
    /// session, withdrawn consent or a stale generation clears the snapshot and the freeze. A
    /// device mismatch clears only the snapshot. The freeze is set last, so an active or paused
    /// session is frozen again even right after a reset or Clear.
    /// </summary>
    private void ReconcileCore()
    {
        if (_disposed) { _current = null; return; }
        var session = _session.Current;
        var consent = _consent.GetSnapshot();
        if (_scopeSessionId != session?.SessionId || _scopeClientId != session?.ClientId)
        {
            _current = null; _frozen = false; _scopeSessionId = session?.SessionId; _scopeClientId = session?.ClientId;
        }
        if (session == null || !IsOpen(session.State) ||
            (!consent.Consent.BehaviorReporting && !consent.Consent.MicAnalysis) ||
            (_current is not null && (_current.SessionId != session.SessionId || _current.ClientId != session.ClientId || _consentGeneration != consent.Generation)))
        { _current = null; _frozen = false; }
        if (_current is not null && _currentDeviceId is not null &&
            _current.DeviceId != _currentDeviceId())
            _current = null;
        if (session is not null &&
            (session.State.Equals("active", StringComparison.OrdinalIgnoreCase) ||
            session.State.Equals("paused", StringComparison.OrdinalIgnoreCase)))
            _frozen = true;
    }

    /// <summary>
    /// Lists the distinct channels of the stored snapshot; because metrics are stored sorted, the
    /// list is in ordinal order. Callers reach this only with _current set.
    /// </summary>
    private CheckinCalibrationApplyResult Accepted(string status) =>
        new(true, status, Array.AsReadOnly(_current!.Metrics.Select(m => m.Channel).Distinct(StringComparer.Ordinal).ToArray()));

    private static CheckinCalibrationApplyResult Reject(string reason) => new(false, reason, Array.Empty<string>());

    private static bool IsOpen(string state) =>
        state.Equals("waiting", StringComparison.OrdinalIgnoreCase) ||
        state.Equals("active", StringComparison.OrdinalIgnoreCase) ||
        state.Equals("paused", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unknown channels need int.MaxValue samples, which ValidMetric's 100,000 cap makes
    /// unreachable.
    /// </summary>
    private static int MinimumSamples(string channel) => channel switch
    {
        "keyboard" => 50,
        "voice" => 10,
        "stylus" => 20,
        _ => int.MaxValue
    };

    /// <summary>
    /// Every metric must be finite, non-negative and have 1 to 100,000 samples. Each channel
    /// accepts only its listed name and unit pairs with their ceilings, such as voice_rms at most 1
    /// as normalized_pcm_rms or at most 255 as byte_frequency_rms. stylus_speed has no upper bound.
    /// </summary>
    private static bool ValidMetric(CheckinCalibrationMetric metric)
    {
        if (!double.IsFinite(metric.Median) || !double.IsFinite(metric.Mad) ||
            metric.Median < 0 || metric.Mad < 0 || metric.SampleCount is < 1 or > 100_000)
            return false;
        return metric.Channel switch
        {
            "keyboard" when metric.MetricName == "inter_key_interval" &&
                metric.Unit == "ms" =>
                metric.Median > 0 && metric.Median <= 2000 &&
                metric.Mad <= 2000,
            "voice" when metric.MetricName == "voice_rms" =>
                (metric.Unit == "normalized_pcm_rms" &&
                    metric.Median <= 1 && metric.Mad <= 1) ||
                (metric.Unit == "byte_frequency_rms" &&
                    metric.Median <= 255 && metric.Mad <= 255),
            "stylus" when metric.MetricName == "stylus_pressure" &&
                metric.Unit == "normalized_pressure" =>
                metric.Median <= 1 && metric.Mad <= 1,
            "stylus" when metric.MetricName == "stylus_speed" &&
                metric.Unit == "px/ms" => true,
            _ => false
        };
    }

    private void OnSessionChanged(object? sender, EventArgs e) => Reconcile();
    /// <summary>
    /// Any consent change drops the snapshot and lifts the freeze, but the next reconcile freezes
    /// again if the session is still active or paused.
    /// </summary>
    private void OnConsentChanged(object? sender, ConsentChangedEventArgs e) => Clear();

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _current = null;
        }
        // Unsubscribing happens outside the lock; a handler that runs meanwhile only clears state.
        _session.Changed -= OnSessionChanged;
        _consent.Changed -= OnConsentChanged;
    }
}
