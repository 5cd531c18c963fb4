namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>
/// Progress of a pupil gaze calibration. Target coordinates are screen fractions centred on the
/// middle of the screen (-0.5..0.5) and are null when no target is shown. The validation errors are
/// in the same units and are set once the model was checked. FailureCode is empty unless failed.
/// </summary>
public sealed record PupilGazeCalibrationStatus(
    PupilGazeCalibrationState State,
    int TargetIndex,
    int TargetCount,
    double? TargetX,
    double? TargetY,
    int AcceptedSamples,
    int RequiredSamples,
    string ModelKind,
    double? ValidationRootMeanSquareError,
    double? ValidationP95Error,
    int RejectedSampleCount,
    string FailureCode);
