namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>Steps of a pupil gaze calibration; the wire carries the lowercased name.</summary>
public enum PupilGazeCalibrationState
{
    Idle,
    /// <summary>A target is shown and waits for the student's click.</summary>
    AwaitingTarget,
    /// <summary>Pupil samples for the clicked target are being gathered.</summary>
    Collecting,
    Fitting,
    Completed,
    Failed,
    Cancelled,
}
