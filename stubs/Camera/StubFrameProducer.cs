// Stand-in for the camera (MediaFoundationFrameProducer: Media Foundation capture, Windows only).
// Between StartAsync and StopAsync it delivers solid grey RGB24 frames of its current mode's size
// at that mode's frame rate, with timestamps rising from the start.
using System.Diagnostics;
using AlvaTo.SignalRuntime.Sensors.Tier2;

namespace AlvaTo.Stubs.Camera;

/// <summary>Camera stand-in: one solid-colour RGB24 frame per frame interval of the current mode.</summary>
public sealed class StubFrameProducer : IFrameProducer
{
    private const byte Grey = 0x80;

    private readonly object _gate = new();
    private readonly Stopwatch _clock = new();
    private byte[] _rgb = [];
    private Timer? _timer;

    /// <inheritdoc />
    public event EventHandler<CameraFrame>? FrameAvailable;

    /// <inheritdoc />
    public FrameProducerMode CurrentMode { get; private set; } = FrameProducerMode.OnDemand720;

    /// <inheritdoc />
    public Task SetModeAsync(FrameProducerMode mode, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(mode);
        ct.ThrowIfCancellationRequested();
        CurrentMode = mode;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_timer is not null) return Task.CompletedTask;
            var mode = CurrentMode;
            _rgb = new byte[mode.Width * mode.Height * 3];
            Array.Fill(_rgb, Grey);
            _clock.Restart();
            var interval = TimeSpan.FromSeconds(1.0 / Math.Max(1, mode.TargetFps));
            _timer = new Timer(_ => OnTick(mode), null, interval, interval);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
            _clock.Stop();
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    private void OnTick(FrameProducerMode mode)
    {
        CameraFrame frame;
        lock (_gate)
        {
            if (_timer is null) return;
            frame = new CameraFrame(mode.Width, mode.Height, _rgb, _clock.Elapsed);
        }

        FrameAvailable?.Invoke(this, frame);
    }
}
