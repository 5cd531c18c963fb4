using AlvaTo.Common.Ipc;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier2;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Hands camera frames to the analyser outside the service (the student app, over the
/// <c>alvato.analysis.v1</c> pipe) and its metrics back to the native reporters through
/// <see cref="Observed"/>. The exchange is active while a proctoring scope is current, camera
/// analysis is consented and vision analysis is enabled. Only the latest frame is kept; a pull
/// issues it once under a ticket, and a completion for that ticket with valid metrics is observed
/// with the frame's time and scope, and its presence and head-pose samples go to the sensor bus.
/// </summary>
public sealed class ProctoringVisionExchange
{
    /// <summary>A frame this old is neither issued nor observed; the vision policy would drop it as stale.</summary>
    private static readonly TimeSpan MaxFrameAge = TimeSpan.FromSeconds(1);

    private readonly object _gate = new();
    private readonly NativeObservationScopes _scopes;
    private readonly MutableConsentProvider _consent;
    private readonly ISensorBus _sensors;
    private readonly TimeProvider _time;
    private OfferedFrame? _latest;
    private IssuedFrame? _issued;
    private long _offers, _offersAccepted, _offersInactive, _offersInvalid, _offersScopeRejected, _offersOutOfOrder,
        _issueAttempts, _framesIssued, _issuesInactive, _issuesEmpty, _issuesScopeRejected, _issuesAlreadyIssued,
        _issuesStale, _completionAttempts, _completionsUnmatched, _completionsInactiveOrScopeRejected,
        _completionsValid, _completionsInvalid, _completionsStale;

    /// <summary>Raised once for every frame completed with valid metrics.</summary>
    public event EventHandler<ProctoringVisionObservation>? Observed;

    public ProctoringVisionExchange(
        NativeObservationScopes scopes,
        MutableConsentProvider consent,
        ISensorBus sensors,
        TimeProvider? timeProvider = null)
    {
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _sensors = sensors ?? throw new ArgumentNullException(nameof(sensors));
        _time = timeProvider ?? TimeProvider.System;
    }

    public ProctoringVisionExchangeDiagnostics GetDiagnostics()
    {
        lock (_gate)
        {
            return new(CaptureScope() is not null, _offers, _offersAccepted, _offersInactive, _offersInvalid,
                _offersScopeRejected, _offersOutOfOrder, _issueAttempts, _framesIssued, _issuesInactive, _issuesEmpty,
                _issuesScopeRejected, _issuesAlreadyIssued, _issuesStale, _completionAttempts, _completionsUnmatched,
                _completionsInactiveOrScopeRejected, _completionsValid, _completionsInvalid, _completionsStale);
        }
    }

    /// <summary>The current scope while the exchange is active; null while it is not.</summary>
    public NativeObservationScope? CaptureScope() =>
        _consent.Current.CameraAnalysis && _scopes.AnalysisSettings.VisionEnabled ? _scopes.Capture() : null;

    /// <summary>
    /// Keeps <paramref name="frame"/>, taken now by a camera started under <paramref name="scope"/>,
    /// as the latest frame. Refused while inactive, when the frame is malformed, when the scope is
    /// no longer current, or when the camera time does not move past the latest frame's.
    /// </summary>
    public void Offer(CameraFrame frame, NativeObservationScope scope)
    {
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            _offers++;
            if (CaptureScope() is null) _offersInactive++;
            else if (!frame.IsValid) _offersInvalid++;
            else if (!_scopes.IsCurrent(scope)) _offersScopeRejected++;
            else if (_latest is { } latest && _scopes.IsCurrent(latest.Scope) && frame.Timestamp <= latest.Frame.Timestamp)
                _offersOutOfOrder++;
            else
            {
                _offersAccepted++;
                _latest = new OfferedFrame(frame, now, scope, Issued: false);
            }
        }
    }

    /// <summary>
    /// Answers a pull of the analysis pipe: inactive, or active with the latest frame under a new
    /// ticket when it is of the current scope, not issued before and still fresh.
    /// </summary>
    public ProctoringAnalysisReply Pull()
    {
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            _issueAttempts++;
            var scope = CaptureScope();
            if (scope is null)
            {
                _issuesInactive++;
                return new ProctoringAnalysisReply(false, null);
            }
            if (_latest is not { } latest) _issuesEmpty++;
            else if (!_scopes.IsCurrent(latest.Scope)) _issuesScopeRejected++;
            else if (latest.Issued) _issuesAlreadyIssued++;
            else if (now - latest.Timestamp >= MaxFrameAge) _issuesStale++;
            else
            {
                _framesIssued++;
                _latest = latest with { Issued = true };
                // Only the last issued ticket can be completed.
                _issued = new IssuedFrame(Guid.NewGuid().ToString("N"), latest.Timestamp, latest.Scope);
                var frame = latest.Frame;
                return new ProctoringAnalysisReply(true, new ProctoringAnalysisFrame(
                    _issued.Ticket, Epoch(latest.Scope), frame.Width, frame.Height, frame.Rgb));
            }
            return new ProctoringAnalysisReply(true, null);
        }
    }

    /// <summary>
    /// Takes the metrics for <paramref name="ticket"/>; true when they were applied. A ticket other
    /// than the last issued one, or one already completed, is counted as unmatched.
    /// </summary>
    public bool Complete(string? ticket, ProctoringVisionMetrics? metrics)
    {
        var now = _time.GetUtcNow();
        IssuedFrame issued;
        lock (_gate)
        {
            _completionAttempts++;
            if (_issued is null || _issued.Ticket != ticket)
            {
                _completionsUnmatched++;
                return false;
            }
            issued = _issued;
            _issued = null;
            if (CaptureScope() is null || !_scopes.IsCurrent(issued.Scope))
            {
                _completionsInactiveOrScopeRejected++;
                return false;
            }
            if (now - issued.Timestamp >= MaxFrameAge)
            {
                _completionsStale++;
                return false;
            }
            if (metrics is not { IsValid: true })
            {
                _completionsInvalid++;
                return false;
            }
            _completionsValid++;
        }
        Observed?.Invoke(this, new ProctoringVisionObservation(metrics, issued.Timestamp, issued.Scope));
        var (presence, pose) = ChromeVisionObservationPolicy.Samples(metrics, issued.Timestamp);
        _sensors.Publish(presence);
        if (pose is not null) _sensors.Publish(pose);
        return true;
    }

    /// <summary>Names the scope by its session, consent and settings generations, e.g. "3.1.0".</summary>
    private static string Epoch(NativeObservationScope scope) =>
        $"{scope.SessionGeneration}.{scope.ConsentGeneration}.{scope.SettingsGeneration}";

    private sealed record OfferedFrame(CameraFrame Frame, DateTimeOffset Timestamp, NativeObservationScope Scope, bool Issued);

    private sealed record IssuedFrame(string Ticket, DateTimeOffset Timestamp, NativeObservationScope Scope);
}
