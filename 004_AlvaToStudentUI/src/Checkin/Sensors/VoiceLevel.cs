/*
 * Exposes the current RMS level of voice input and names two PCM sample formats.
 */
namespace AlvaTo.Student.UI.Checkin.Sensors;

public interface IVoiceLevelPort
{
    bool IsAvailable { get; }
    Task StartAsync(CancellationToken ct);
    double CurrentRms { get; }
    Task StopAsync();
}

public enum VoicePcmFormat
{
    Ieee32,
    Pcm16,
}
