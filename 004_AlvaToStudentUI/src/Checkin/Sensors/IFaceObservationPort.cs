/*
 * Starts and stops face observation and exposes the latest observation, which may be null.
 */
namespace AlvaTo.Student.UI.Checkin.Sensors;

public interface IFaceObservationPort
{
    bool IsAvailable { get; }
    Task StartAsync(CancellationToken ct);
    FaceObservation? Latest { get; }
    Task StopAsync();
}
