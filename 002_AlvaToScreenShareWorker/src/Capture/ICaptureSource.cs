/*
 * Frame source, started and stopped asynchronously, that raises FrameArrived with captured frames
 * and reports monitor size.
 */
using System.Runtime.Versioning;

namespace AlvaTo.ScreenShare.Worker.Capture;

[SupportedOSPlatform("windows10.0.19041.0")]
public interface ICaptureSource : IAsyncDisposable
{
    event EventHandler<CapturedFrame> FrameArrived;

    Task StartAsync(CancellationToken ct);

    Task StopAsync(CancellationToken ct);

    int MonitorWidth { get; }

    int MonitorHeight { get; }
}
