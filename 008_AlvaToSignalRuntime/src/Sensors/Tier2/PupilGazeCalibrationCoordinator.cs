using AlvaTo.SignalRuntime.Core;

namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>
/// Runs the native gaze calibration: nine targets are shown one at a time, and after the student
/// clicks a target the pupil samples that follow are gathered for it. The first six targets fit an
/// affine map from pupil position to screen position; the last three validate it. The calibration
/// completes when the validation RMSE stays within 0.25 of the screen.
/// </summary>
public sealed class PupilGazeCalibrationCoordinator
{
    private const string ModelKind = "affine";
    /// <summary>Screen-fraction RMSE the validation targets must stay within.</summary>
    private const double MaximumRootMeanSquareError = 0.25;
    private const int RequiredSamples = 10;
    private const int FitTargetCount = 6;
    private static readonly TimeSpan TargetSampleTimeout = TimeSpan.FromSeconds(20);

    /// <summary>Fit targets first (corners, centre, top), then the validation targets.</summary>
    private static readonly (double X, double Y)[] Targets =
    [
        (-0.42, -0.42), (0.42, -0.42), (0, 0), (-0.42, 0.42), (0.42, 0.42), (0, -0.42),
        (-0.42, 0), (0.42, 0), (0, 0.42),
    ];

    private readonly ISensorBus _sensors;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly List<(double PupilX, double PupilY, int Target)> _samples = [];
    private IDisposable? _subscription;
    private PupilGazeCalibrationState _state;
    private int _targetIndex;
    private int _targetSamples;
    private int _rejected;
    private DateTimeOffset _collectingSince;
    private double? _rmse;
    private double? _p95;
    private string _failureCode = string.Empty;

    public PupilGazeCalibrationCoordinator(ISensorBus sensors, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(sensors);
        _sensors = sensors;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Starts over at the first target, discarding any earlier run.</summary>
    public PupilGazeCalibrationStatus Start()
    {
        IDisposable? previous;
        lock (_gate)
        {
            previous = _subscription;
            _samples.Clear();
            _targetIndex = 0;
            _targetSamples = 0;
            _rejected = 0;
            _rmse = null;
            _p95 = null;
            _failureCode = string.Empty;
            _state = PupilGazeCalibrationState.AwaitingTarget;
            _subscription = _sensors.Events.Subscribe(new SampleObserver(this));
        }
        previous?.Dispose();
        return GetStatus();
    }

    public PupilGazeCalibrationStatus GetStatus()
    {
        IDisposable? finished;
        PupilGazeCalibrationStatus status;
        lock (_gate)
        {
            finished = CheckTimeoutWithinLock(_time.GetUtcNow());
            status = StatusWithinLock();
        }
        finished?.Dispose();
        return status;
    }

    /// <summary>
    /// Accepts only the click on the target being shown; samples taken from
    /// <paramref name="shownAt"/> on count for it.
    /// </summary>
    public bool AcknowledgeTarget(int targetIndex, DateTimeOffset shownAt)
    {
        lock (_gate)
        {
            if (_state != PupilGazeCalibrationState.AwaitingTarget || targetIndex != _targetIndex)
                return false;
            _state = PupilGazeCalibrationState.Collecting;
            _collectingSince = shownAt;
            _targetSamples = 0;
            return true;
        }
    }

    /// <summary>Stops a running calibration; a finished one keeps its result.</summary>
    public void Cancel()
    {
        IDisposable? subscription;
        lock (_gate)
        {
            subscription = _subscription;
            _subscription = null;
            if (_state is PupilGazeCalibrationState.AwaitingTarget or PupilGazeCalibrationState.Collecting
                or PupilGazeCalibrationState.Fitting)
                _state = PupilGazeCalibrationState.Cancelled;
        }
        subscription?.Dispose();
    }

    private void OnSample(PupilGazeRawEvent sample)
    {
        IDisposable? finished;
        lock (_gate)
        {
            finished = CheckTimeoutWithinLock(_time.GetUtcNow());
            if (finished is null && _state == PupilGazeCalibrationState.Collecting && sample.Timestamp >= _collectingSince)
            {
                if (!double.IsFinite(sample.PupilX) || !double.IsFinite(sample.PupilY)
                    || sample.PupilX is < 0 or > 1 || sample.PupilY is < 0 or > 1)
                    _rejected++;
                else
                {
                    _samples.Add((sample.PupilX, sample.PupilY, _targetIndex));
                    if (++_targetSamples >= RequiredSamples)
                        finished = NextTargetWithinLock();
                }
            }
        }
        finished?.Dispose();
    }

    /// <summary>Returns the subscription to dispose when the calibration ended.</summary>
    private IDisposable? NextTargetWithinLock()
    {
        _targetSamples = 0;
        if (++_targetIndex < Targets.Length)
        {
            _state = PupilGazeCalibrationState.AwaitingTarget;
            return null;
        }
        _state = PupilGazeCalibrationState.Fitting;
        FitWithinLock();
        return DetachWithinLock();
    }

    private IDisposable? CheckTimeoutWithinLock(DateTimeOffset now)
    {
        if (_state != PupilGazeCalibrationState.Collecting || now - _collectingSince < TargetSampleTimeout)
            return null;
        return FailWithinLock("target_sample_timeout");
    }

    private IDisposable? FailWithinLock(string code)
    {
        SetFailedWithinLock(code);
        return DetachWithinLock();
    }

    private void SetFailedWithinLock(string code)
    {
        _state = PupilGazeCalibrationState.Failed;
        _failureCode = code;
    }

    private IDisposable? DetachWithinLock()
    {
        var subscription = _subscription;
        _subscription = null;
        return subscription;
    }

    /// <summary>
    /// Least squares for screen = a + b·pupilX + c·pupilY on each axis over the fit samples, then
    /// the Euclidean errors over the validation samples give RMSE and the 95th percentile.
    /// </summary>
    private void FitWithinLock()
    {
        var fit = _samples.Where(s => s.Target < FitTargetCount).ToArray();
        var mapX = Solve(fit, s => Targets[s.Target].X);
        var mapY = Solve(fit, s => Targets[s.Target].Y);
        if (mapX is null || mapY is null)
        {
            SetFailedWithinLock("quality_gate_failed");
            return;
        }
        var errors = _samples.Where(s => s.Target >= FitTargetCount)
            .Select(s =>
            {
                var dx = mapX[0] + mapX[1] * s.PupilX + mapX[2] * s.PupilY - Targets[s.Target].X;
                var dy = mapY[0] + mapY[1] * s.PupilX + mapY[2] * s.PupilY - Targets[s.Target].Y;
                return Math.Sqrt(dx * dx + dy * dy);
            })
            .Order()
            .ToArray();
        _rmse = Math.Sqrt(errors.Average(e => e * e));
        _p95 = errors[Math.Min(errors.Length - 1, (int)Math.Ceiling(errors.Length * 0.95) - 1)];
        if (_rmse <= MaximumRootMeanSquareError)
            _state = PupilGazeCalibrationState.Completed;
        else
            SetFailedWithinLock("quality_gate_failed");
    }

    /// <summary>Solves the 3×3 normal equations; null when the pupil positions do not span a plane.</summary>
    private static double[]? Solve((double PupilX, double PupilY, int Target)[] samples, Func<(double PupilX, double PupilY, int Target), double> target)
    {
        var m = new double[3, 4];
        foreach (var s in samples)
        {
            double[] row = [1, s.PupilX, s.PupilY];
            for (var i = 0; i < 3; i++)
            {
                for (var j = 0; j < 3; j++) m[i, j] += row[i] * row[j];
                m[i, 3] += row[i] * target(s);
            }
        }
        for (var col = 0; col < 3; col++)
        {
            var pivot = col;
            for (var r = col + 1; r < 3; r++)
                if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col])) pivot = r;
            if (Math.Abs(m[pivot, col]) < 1e-12)
                return null;
            for (var c = 0; c < 4; c++) (m[col, c], m[pivot, c]) = (m[pivot, c], m[col, c]);
            for (var r = 0; r < 3; r++)
            {
                if (r == col) continue;
                var factor = m[r, col] / m[col, col];
                for (var c = col; c < 4; c++) m[r, c] -= factor * m[col, c];
            }
        }
        return [m[0, 3] / m[0, 0], m[1, 3] / m[1, 1], m[2, 3] / m[2, 2]];
    }

    private PupilGazeCalibrationStatus StatusWithinLock()
    {
        var showing = _state is PupilGazeCalibrationState.AwaitingTarget or PupilGazeCalibrationState.Collecting;
        return new PupilGazeCalibrationStatus(
            _state,
            Math.Min(_targetIndex, Targets.Length - 1),
            Targets.Length,
            showing ? Targets[_targetIndex].X : null,
            showing ? Targets[_targetIndex].Y : null,
            _targetSamples,
            RequiredSamples,
            ModelKind,
            _rmse,
            _p95,
            _rejected,
            _failureCode);
    }

    private sealed class SampleObserver(PupilGazeCalibrationCoordinator owner) : IObserver<RawEvent>
    {
        public void OnNext(RawEvent value)
        {
            if (value is PupilGazeRawEvent sample) owner.OnSample(sample);
        }

        public void OnCompleted() { }

        public void OnError(Exception error) { }
    }
}
