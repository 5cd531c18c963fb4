using Vortice.Direct3D11;

namespace AlvaTo.ScreenShare.Worker.Capture;

/// <summary>
/// One captured GPU frame. The receiver of <see cref="ICaptureSource.FrameArrived"/> owns
/// <see cref="Texture"/> and releases it once it is done with it.
/// </summary>
/// <param name="Texture">The frame as a Direct3D 11 texture.</param>
/// <param name="Width">Frame width in pixels.</param>
/// <param name="Height">Frame height in pixels.</param>
/// <param name="Timestamp">Capture time on the Stopwatch (QPC) clock.</param>
public sealed record CapturedFrame(ID3D11Texture2D Texture, int Width, int Height, TimeSpan Timestamp);
