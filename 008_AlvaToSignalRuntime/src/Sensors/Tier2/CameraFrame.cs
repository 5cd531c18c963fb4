namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>One camera frame as packed RGB24 rows, top to bottom, three bytes per pixel.</summary>
/// <param name="Width">Pixels per row.</param>
/// <param name="Height">Rows.</param>
/// <param name="Rgb">The pixels: <paramref name="Width"/> × <paramref name="Height"/> × 3 bytes.</param>
/// <param name="Timestamp">The capture time the camera reported.</param>
public sealed record CameraFrame(int Width, int Height, byte[] Rgb, TimeSpan Timestamp)
{
    /// <summary>True when the size is positive and the pixel buffer holds exactly one RGB24 frame of it.</summary>
    public bool IsValid => Width > 0 && Height > 0 && Rgb is not null && Rgb.LongLength == (long)Width * Height * 3;
}
