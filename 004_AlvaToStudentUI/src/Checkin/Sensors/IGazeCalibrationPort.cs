/*
 * Drives gaze calibration through asynchronous calls that each return progress. Acknowledging a
 * target passes its index, and cancelling is a separate call.
 */
namespace AlvaTo.Student.UI.Checkin.Sensors;

public interface IGazeCalibrationPort
{
    Task<GazeCalibrationProgress> StartAsync(CancellationToken ct);

    Task<GazeCalibrationProgress> GetStatusAsync(CancellationToken ct);

    Task<GazeCalibrationProgress> AcknowledgeTargetAsync(
        int targetIndex,
        CancellationToken ct
    );

    Task CancelAsync(CancellationToken ct);
}
