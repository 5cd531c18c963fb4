namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>A microphone source that delivers fixed-size PCM chunks while it runs.</summary>
public interface IAudioFrameProducer : IDisposable
{
    /// <summary>Raised on the capture thread for every chunk.</summary>
    event EventHandler<AudioChunk>? ChunkAvailable;

    /// <summary>True from a successful start until the capture stops, on request or on its own.</summary>
    bool IsStarted { get; }

    /// <summary>Opens the device and starts capturing.</summary>
    Task StartAsync(CancellationToken ct);

    /// <summary>Stops capturing; stopping a stopped producer does nothing.</summary>
    Task StopAsync();
}
