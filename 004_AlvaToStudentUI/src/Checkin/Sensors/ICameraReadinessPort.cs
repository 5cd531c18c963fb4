/*
 * Asks asynchronously, with cancellation, whether the camera is ready.
 */
namespace AlvaTo.Student.UI.Checkin.Sensors;

public interface ICameraReadinessPort
{
    Task<bool> IsReadyAsync(CancellationToken ct);
}
