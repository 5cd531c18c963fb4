namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>A camera that delivers <see cref="CameraFrame"/>s while it runs.</summary>
public interface IFrameProducer : IDisposable
{
    /// <summary>Raised for every frame, on the producer's capture thread.</summary>
    event EventHandler<CameraFrame>? FrameAvailable;

    /// <summary>The mode the next start uses (or the running capture uses).</summary>
    FrameProducerMode CurrentMode { get; }

    /// <summary>Chooses the capture mode; takes effect at the next start.</summary>
    Task SetModeAsync(FrameProducerMode mode, CancellationToken ct);

    /// <summary>Opens the camera and starts delivering frames.</summary>
    Task StartAsync(CancellationToken ct);

    /// <summary>Stops delivering frames and releases the camera.</summary>
    Task StopAsync();
}
