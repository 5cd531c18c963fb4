/*
 * Runs one head-neutral calibration measurement at a time for live-session clients. It is driven
 * by three IPC methods, sensor-bus head-pose events, consent changes and a one-shot deadline
 * timer. Start replaces any running measurement, holds the calibration cadence and arms the timer.
 * Samples then feed the calibration until its outcome leaves InProgress, when Settle releases the
 * timer and cadence once. All entry points share _measurement under the _gate lock, so they run
 * one at a time. A settled measurement stays current, so status and stop keep answering for it
 * until the next start.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlvaTo.Common.Ipc;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier2;
using AlvaTo.Service.Backend;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Ipc;

/// <summary>Live-session RPCs for explicit head-neutral calibration.</summary>
public sealed class HeadNeutralCalibrationIpcHandlers : IHostedService
{
    private readonly ILocalIpcServer _ipc;
    private readonly ISensorBus _sensorBus;
    private readonly MutableConsentProvider _consent;
    private readonly ICalibrationCadenceSource _cadence;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Serializes access to _subscription, _measurement and consent-handler changes across IPC,
    /// sensor, timer and consent callbacks.
    /// </summary>
    private readonly object _gate = new();
    private IDisposable? _subscription;
    /// <summary>
    /// Kept apart from _subscription so that a StartAsync after StopAsync resubscribes to events
    /// without registering the IPC methods a second time.
    /// </summary>
    private bool _registered;
    private Measurement? _measurement;

    public HeadNeutralCalibrationIpcHandlers(ILocalIpcServer ipc, ISensorBus sensorBus,
        MutableConsentProvider consent, ICalibrationCadenceSource cadence, ILogger logger, TimeProvider? timeProvider = null)
    {
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _sensorBus = sensorBus ?? throw new ArgumentNullException(nameof(sensorBus));
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _cadence = cadence ?? throw new ArgumentNullException(nameof(cadence));
        _logger = logger?.ForContext<HeadNeutralCalibrationIpcHandlers>() ?? throw new ArgumentNullException(nameof(logger));
        _time = timeProvider ?? TimeProvider.System;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // A second StartAsync while already started does nothing, so the consent handler is
            // never attached twice.
            if (_subscription is not null)
                return Task.CompletedTask;
            _consent.Changed += OnConsentChanged;
            _subscription = _sensorBus.Events.Subscribe(OnRawEvent);
            if (!_registered)
            {
                _ipc.Register("proctoring.head-neutral.start", (request, _) => Task.FromResult(Start(request)));
                _ipc.Register("proctoring.head-neutral.status", (request, _) => Task.FromResult(Status(request)));
                _ipc.Register("proctoring.head-neutral.stop", (request, _) => Task.FromResult(Stop(request)));
                _registered = true;
            }
        }
        _logger.Information("Head-neutral calibration IPC registered");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        IDisposable? subscription;
        lock (_gate)
        {
            // The method registrations are left in place; only the event sources are detached and
            // any live measurement is aborted.
            _consent.Changed -= OnConsentChanged;
            subscription = _subscription;
            _subscription = null;
            if (_measurement is { } measurement)
            {
                measurement.Calibration.Abort();
                measurement.Release();
            }
        }
        // The sensor subscription is disposed after the lock is released, so the gate is not held
        // while disposing.
        subscription?.Dispose();
        return Task.CompletedTask;
    }

    private RpcEnvelope Start(RpcEnvelope request)
    {
        lock (_gate)
        {
            var consent = _consent.GetSnapshot();
            // Consent is checked before the current measurement is touched, so a refused start
            // leaves a running measurement untouched.
            if (!consent.Consent.CameraAnalysis)
                return Error(request, "camera_consent_required");
            if (_measurement is { } active)
            {
                // The running measurement is aborted and released before its replacement is built,
                // so its cadence hold and timer do not outlive it. A late timer callback for it is
                // dropped by the ReferenceEquals check in OnDeadline.
                active.Calibration.Abort();
                active.Release();
            }

            var startedAt = _time.GetUtcNow();
            var measurement = new Measurement(
                new HeadNeutralCalibration(startedAt),
                startedAt,
                consent.Generation,
                _cadence.HoldCalibrationCadence());
            measurement.ArmDeadline(_time.CreateTimer(
                state => OnDeadline((Measurement)state!),
                measurement,
                HeadNeutralCalibrationPolicy.Timeout, Timeout.InfiniteTimeSpan));
            _measurement = measurement;
            // The first reply is evaluated at the start instant and does not go through Settle.
            return Response(request, measurement.Calibration.Evaluate(startedAt));
        }
    }

    private RpcEnvelope Status(RpcEnvelope request)
    {
        lock (_gate)
        {
            if (_measurement is not { } measurement)
                return Error(request, "head_neutral_inactive");
            // A status call also advances the measurement to the current time, so a timeout can be
            // reported and settled here before the timer fires.
            return Response(request, Settle(measurement, measurement.Calibration.Evaluate(_time.GetUtcNow())));
        }
    }

    private RpcEnvelope Stop(RpcEnvelope request)
    {
        lock (_gate)
        {
            if (_measurement is not { } measurement)
                return Error(request, "head_neutral_inactive");
            // Stop aborts the run but keeps it current, so later status calls answer for it
            // instead of returning head_neutral_inactive.
            return Response(request, Settle(measurement, measurement.Calibration.Abort()));
        }
    }

    private void OnRawEvent(RawEvent rawEvent)
    {
        // Every other event type on the bus is ignored without taking the lock.
        if (rawEvent is not HeadPoseRawEvent pose)
            return;
        lock (_gate)
        {
            var measurement = _measurement;
            if (measurement is null || measurement.Settled)
                return;
            var consent = _consent.GetSnapshot();
            // If consent was revoked, or changed in any way that moved the generation, the sample
            // aborts the measurement instead of being observed.
            if (!consent.Consent.CameraAnalysis || consent.Generation != measurement.ConsentGeneration)
            {
                Settle(measurement, measurement.Calibration.Abort());
                return;
            }
            // Each sample carries both the sensor timestamp and the service clock time.
            Settle(measurement, measurement.Calibration.Observe(pose.YawDeg, pose.PitchDeg, pose.Timestamp, _time.GetUtcNow()));
        }
    }

    private void OnDeadline(Measurement measurement)
    {
        lock (_gate)
        {
            // Drops callbacks from a timer whose measurement was replaced, or was already settled
            // by a sample, stop or consent change.
            if (!ReferenceEquals(_measurement, measurement) || measurement.Settled)
                return;
            var now = _time.GetUtcNow();
            var deadline = measurement.StartedAt + HeadNeutralCalibrationPolicy.Timeout;
            // The evaluation time is raised to at least the deadline, so an early-firing timer
            // still counts as reaching it. If Timeout were 10 s, a start at 12:00:00 with a fire
            // at 12:00:09.998 evaluates at 12:00:10.
            Settle(measurement, measurement.Calibration.Evaluate(now > deadline ? now : deadline));
        }
    }

    private void OnConsentChanged(object? sender, ConsentChangedEventArgs e)
    {
        lock (_gate)
        {
            // Any consent change aborts an unsettled measurement, even a change that keeps camera
            // analysis on.
            if (_measurement is { } measurement && !measurement.Settled)
                Settle(measurement, measurement.Calibration.Abort());
        }
    }

    private HeadNeutralCalibrationStatus Settle(Measurement measurement, HeadNeutralCalibrationStatus status)
    {
        // Once Release clears the cadence handle, Settled is true. Repeated final statuses, such
        // as a status call after a timeout, therefore release and log only once, and in-progress
        // statuses pass through unchanged.
        if (status.Outcome != HeadNeutralOutcome.InProgress && !measurement.Settled)
        {
            measurement.Release();
            _logger.Information(
                "Head-neutral check-in measurement settled (outcome={Outcome}, samples={Samples}, result={HasResult})",
                status.Outcome, status.SampleCount, status.Result is not null);
        }
        return status;
    }

    /// <summary>
    /// Enum values map to fixed snake-case strings. Any outcome not listed falls back to
    /// in_progress, and any guidance not listed falls back to face_missing.
    /// </summary>
    private static RpcEnvelope Response(RpcEnvelope request, HeadNeutralCalibrationStatus status)
        => RpcEnvelopeExtensions.WithParams(request.Id, "response", request.Method, new HeadNeutralCalibrationSnapshot(
                status.Outcome switch
                {
                    HeadNeutralOutcome.TargetReached => "target_reached",
                    HeadNeutralOutcome.Timeout => "timeout",
                    HeadNeutralOutcome.Aborted => "aborted",
                    _ => "in_progress"
                },
                status.Guidance switch
                {
                    HeadNeutralGuidance.Turned => "turned",
                    HeadNeutralGuidance.Collecting => "collecting",
                    _ => "face_missing"
                },
                status.SampleCount,
                status.TargetSampleCount,
                status.Result),
            RpcEnvelopeExtensions.CamelCaseOptions);

    private static RpcEnvelope Error(RpcEnvelope request, string code)
        => RpcEnvelopeExtensions.WithParams(
            request.Id,
            "error",
            request.Method,
            new { code, message = code },
            RpcEnvelopeExtensions.CamelCaseOptions);

    /// <summary>
    /// Bundles one calibration run with the two resources it holds: the cadence hold and the
    /// deadline timer.
    /// </summary>
    private sealed class Measurement
    {
        private IDisposable? _cadence;
        private ITimer? _deadline;

        public Measurement(
            HeadNeutralCalibration calibration,
            DateTimeOffset startedAt,
            long consentGeneration,
            IDisposable cadence)
        {
            Calibration = calibration;
            StartedAt = startedAt;
            ConsentGeneration = consentGeneration;
            _cadence = cadence;
        }

        public HeadNeutralCalibration Calibration { get; }
        public DateTimeOffset StartedAt { get; }
        public long ConsentGeneration { get; }
        /// <summary>
        /// Derived from the cadence handle rather than stored, so calling Release is what settles a
        /// measurement.
        /// </summary>
        public bool Settled => _cadence is null;

        public void ArmDeadline(ITimer deadline) => _deadline = deadline;

        /// <summary>
        /// Repeated calls dispose nothing further, because both fields are nulled after disposal.
        /// </summary>
        public void Release()
        {
            _deadline?.Dispose();
            _deadline = null;
            _cadence?.Dispose();
            _cadence = null;
        }
    }
}
