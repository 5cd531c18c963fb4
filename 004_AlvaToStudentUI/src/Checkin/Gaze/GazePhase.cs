/*
 * Lists the gaze calibration phases and the possible outcomes for each calibration point.
 */
namespace AlvaTo.Student.UI.Checkin.Gaze;

public enum GazePhase
{
    Fitting,
    Validating,
    Complete,
}

public enum GazePointOutcome
{
    Accepted,
    RetryHeadMoved,
    NoSamples,
}
