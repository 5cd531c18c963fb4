namespace AlvaTo.Common.Media;

/// <summary>
/// Encoder targets of one quality tier: resolution, frame rate, bitrate and the simulcast
/// spatial/temporal layer to send.
/// </summary>
public sealed record StreamQualityProfile(
    int Width,
    int Height,
    int FrameRate,
    int BitrateKbps,
    int SpatialLayer,
    int TemporalLayer)
{
    /// <summary>Readable text at a low frame rate, for a proctored screen.</summary>
    public static StreamQualityProfile Proctoring { get; } = new(1920, 1080, 5, 1500, 2, 0);

    /// <summary>Full resolution and motion, for a screen the teacher has pinned.</summary>
    public static StreamQualityProfile Priority { get; } = new(1920, 1080, 30, 4000, 2, 2);

    /// <summary>The profile that a tier stands for.</summary>
    public static StreamQualityProfile For(StreamQualityTier tier) => tier switch
    {
        StreamQualityTier.Normal => new(1280, 720, 15, 1200, 1, 1),
        StreamQualityTier.Balanced => new(1600, 900, 20, 2000, 1, 2),
        StreamQualityTier.Boost => Priority,
        StreamQualityTier.Max => new(1920, 1080, 30, 6000, 2, 2),
        _ => throw new ArgumentOutOfRangeException(nameof(tier), tier, null),
    };
}
