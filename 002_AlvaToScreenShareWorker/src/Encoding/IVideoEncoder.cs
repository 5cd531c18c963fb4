/*
 * Contract for a per-layer encoder that takes D3D11 textures with timestamps, encodes them, and
 * reports output through FrameEncoded.
 */
using Vortice.Direct3D11;

namespace AlvaTo.ScreenShare.Worker.Encoding;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public interface IVideoEncoder : IAsyncDisposable
{
    SimulcastLayerSpec Layer { get; }

    event EventHandler<EncodedVideoFrame>? FrameEncoded;

    Task StartAsync(CancellationToken ct);

    Task EncodeAsync(ID3D11Texture2D sourceTexture, TimeSpan timestamp, CancellationToken ct);

    Task StopAsync(CancellationToken ct);

    void RequestKeyframe();

    // Backends that cannot change rates at runtime return false.
    bool TrySetRates(int bitrateBps, int framerate) => false;
}

/// <summary>
/// Width and Height are 0 when the encoder leaves them unset.
/// </summary>
public sealed record EncodedVideoFrame(
    ReadOnlyMemory<byte> NalUnits,
    TimeSpan Timestamp,
    bool IsKeyFrame,
    string Rid,
    int Width = 0,
    int Height = 0);
