/*
 * Capturer started in a given AudioMode that delivers PCM frames through FrameArrived.
 */
namespace AlvaTo.ScreenShare.Worker.Audio;

public interface IAudioCapturer : IAsyncDisposable
{
    event EventHandler<PcmFrame> FrameArrived;

    Task StartAsync(AudioMode mode, CancellationToken ct);

    Task StopAsync(CancellationToken ct);
}
