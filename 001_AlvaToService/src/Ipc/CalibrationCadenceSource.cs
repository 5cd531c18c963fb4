using Serilog;

namespace AlvaTo.Service.Ipc;

/// <summary>
/// Counts the calibration cadence holds of the running calibrations. The cadence is held from the
/// first hold until the last handle is disposed, and each change is logged.
/// </summary>
public sealed class CalibrationCadenceSource : ICalibrationCadenceSource
{
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private int _holds;

    public CalibrationCadenceSource(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<CalibrationCadenceSource>();
    }

    public IDisposable HoldCalibrationCadence()
    {
        lock (_gate)
        {
            if (++_holds == 1)
                _logger.Information("Calibration cadence held");
        }
        return new Hold(this);
    }

    private void Release()
    {
        lock (_gate)
        {
            if (--_holds == 0)
                _logger.Information("Calibration cadence released");
        }
    }

    private sealed class Hold(CalibrationCadenceSource owner) : IDisposable
    {
        private CalibrationCadenceSource? _owner = owner;

        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Release();
    }
}
