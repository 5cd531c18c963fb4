namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>A camera capture mode: frame size and target frame rate, started on demand.</summary>
/// <param name="Width">Frame width in pixels.</param>
/// <param name="Height">Frame height in pixels.</param>
/// <param name="TargetFps">Frames per second asked of the camera.</param>
public sealed record FrameProducerMode(int Width, int Height, int TargetFps)
{
    /// <summary>1280×720 at 30 fps, the preferred mode.</summary>
    public static FrameProducerMode OnDemand720 { get; } = new(1280, 720, 30);

    /// <summary>640×480 at 30 fps, the fallback for cameras that give no 720p frame.</summary>
    public static FrameProducerMode OnDemand30 { get; } = new(640, 480, 30);
}
