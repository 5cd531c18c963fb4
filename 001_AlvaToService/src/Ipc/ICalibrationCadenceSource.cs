namespace AlvaTo.Service.Ipc;

/// <summary>
/// Lets a calibration ask the camera analysis for its calibration cadence while it measures.
/// </summary>
public interface ICalibrationCadenceSource
{
    /// <summary>
    /// Holds the calibration cadence until the returned handle is disposed. Holds may overlap;
    /// disposing a handle more than once releases it once.
    /// </summary>
    IDisposable HoldCalibrationCadence();
}
