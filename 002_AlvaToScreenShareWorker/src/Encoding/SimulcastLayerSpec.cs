using AlvaTo.Common.Media;

namespace AlvaTo.ScreenShare.Worker.Encoding;

/// <summary>
/// One simulcast layer: RTP rid, encoded size, frame rate, bitrate ceiling and keyframe spacing.
/// Layer lists run from the smallest layer to the largest, so the last entry is the top layer.
/// </summary>
/// <param name="Rid">RTP stream id of the layer: r0 for the smallest, rising with size.</param>
/// <param name="TargetWidth">Encoded width in pixels (even, as NV12 requires).</param>
/// <param name="TargetHeight">Encoded height in pixels (even).</param>
/// <param name="Fps">Encoded frames per second.</param>
/// <param name="MaxBitrateBps">Bitrate ceiling in bits per second.</param>
/// <param name="KeyframeIntervalFrames">Frames between keyframes: <see cref="MaxKeyframeInterval"/> at <paramref name="Fps"/>.</param>
public sealed record SimulcastLayerSpec(
    string Rid,
    int TargetWidth,
    int TargetHeight,
    int Fps,
    int MaxBitrateBps,
    int KeyframeIntervalFrames)
{
    /// <summary>Longest time any layer goes without a keyframe.</summary>
    public static TimeSpan MaxKeyframeInterval { get; } = TimeSpan.FromSeconds(2);

    /// <summary>Frame rate of the default screen layers.</summary>
    private const int DefaultFps = 30;

    /// <summary>Bitrate ceiling of the default top layer.</summary>
    private const int DefaultTopBitrateBps = 2_500_000;

    /// <summary>Frame rate of a camera layer when no profile caps it.</summary>
    private const int CameraFps = 30;

    /// <summary>Fewest bits per second any layer is given.</summary>
    private const int MinBitrateBps = 100_000;

    /// <summary>
    /// Three layers (quarter, half, full) of the monitor size, the full one capped at
    /// <paramref name="maxHeight"/> rows, at 30 fps.
    /// </summary>
    public static SimulcastLayerSpec[] DefaultLayers(int monitorWidth, int monitorHeight, int maxHeight = 1080)
        => Ladder(monitorWidth, monitorHeight, monitorWidth, maxHeight, 3, DefaultFps, DefaultTopBitrateBps);

    /// <summary>
    /// Layers for a quality profile: the top layer fits the profile's size (never above the
    /// monitor's) at its frame rate and bitrate, with one halved layer under it per spatial layer
    /// the profile names. Proctoring and Priority give three layers, the Normal tier two.
    /// </summary>
    public static SimulcastLayerSpec[] ForQualityProfile(int monitorWidth, int monitorHeight, StreamQualityProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return Ladder(
            monitorWidth,
            monitorHeight,
            profile.Width,
            profile.Height,
            Math.Clamp(profile.SpatialLayer + 1, 1, 3),
            profile.FrameRate,
            profile.BitrateKbps * 1000);
    }

    /// <summary>
    /// The single camera layer at the camera's size; a profile with a lower frame rate lowers it,
    /// and the bitrate follows the pixel rate.
    /// </summary>
    public static SimulcastLayerSpec CameraLayer(int cameraWidth, int cameraHeight, StreamQualityProfile? profile)
    {
        var fps = Math.Clamp(profile?.FrameRate ?? CameraFps, 1, CameraFps);
        var width = Even(cameraWidth);
        var height = Even(cameraHeight);
        // About 0.05 bit per pixel per frame: 1280×720 at 30 fps gives 1.38 Mbps.
        var bitrate = (int)Math.Clamp((long)width * height * fps / 20, MinBitrateBps, 4_000_000);
        return new SimulcastLayerSpec("r0", width, height, fps, bitrate, KeyframeFrames(fps));
    }

    /// <summary>
    /// <paramref name="count"/> layers, the top one the monitor size scaled down (aspect kept) to fit
    /// within <paramref name="maxWidth"/>×<paramref name="maxHeight"/>, each lower one half the size
    /// and a quarter of the bitrate of the one above it.
    /// </summary>
    private static SimulcastLayerSpec[] Ladder(int monitorWidth, int monitorHeight, int maxWidth, int maxHeight, int count, int fps, int topBitrateBps)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(monitorWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(monitorHeight);
        fps = Math.Max(1, fps);
        var scale = Math.Min(1.0, Math.Min((double)maxWidth / monitorWidth, (double)maxHeight / monitorHeight));
        var layers = new SimulcastLayerSpec[count];
        for (var i = 0; i < count; i++)
        {
            var down = scale / (1 << (count - 1 - i));
            var bitrate = Math.Max(MinBitrateBps, topBitrateBps >> (2 * (count - 1 - i)));
            layers[i] = new SimulcastLayerSpec(
                $"r{i}",
                Even(monitorWidth * down),
                Even(monitorHeight * down),
                fps,
                bitrate,
                KeyframeFrames(fps));
        }
        return layers;
    }

    private static int KeyframeFrames(int fps) => Math.Max(1, (int)(fps * MaxKeyframeInterval.TotalSeconds));

    /// <summary>Rounds down to an even number, at least 2.</summary>
    private static int Even(double value) => Math.Max(2, (int)value & ~1);
}
