/*
 * Builds the JSON producer payloads (encodings, codec options, app data) for screen video, camera
 * video and audio, and owns a WebRTC factory, device and three media tracks that encoded frames
 * and PCM are pushed into. MediaProducerPayloadPolicy validates a layer, derives a minimum bitrate
 * and a kbps start bitrate from the layer's max bitrate, and serializes each part separately.
 * MediasoupPublisher creates the factory first and builds the device and tracks from it. It drops
 * video frames whose RID was not given at construction and converts capture timestamps to a 90 kHz
 * clock. PCM goes through a packetizer under a lock shared with disposal, and disposal releases
 * objects in the reverse of their creation order.
 */
using AlvaTo.ScreenShare.Worker.Audio;
using AlvaTo.ScreenShare.Worker.Encoding;
using AlvaTo.WebRTC;

namespace AlvaTo.ScreenShare.Worker.WebRtc;

internal static class MediaProducerPayloadPolicy
{
    /// <summary>
    /// Floor for every video minBitrate, unless the layer's max bitrate is lower still.
    /// </summary>
    private const int MinimumVideoMinBitrateBps = 30_000;
    /// <summary>
    /// Upper bound on camera minBitrate, so high camera layers still get a low floor.
    /// </summary>
    private const int CameraMinBitrateCapBps = 150_000;
    /// <summary>
    /// In kbps, unlike the two bps limits above; caps the camera's videoGoogleStartBitrate.
    /// </summary>
    private const int CameraStartBitrateCapKbps = 600;

    /// <summary>
    /// For a 2_500_000 bps layer this gives minBitrate 1_250_000 and a start bitrate of 2500 kbps,
    /// with one encoding that is active and not scaled down.
    /// </summary>
    public static MediaProducerPayload CreateScreenVideo(SimulcastLayerSpec layer, string peerId)
    {
        ValidateLayer(layer);
        ArgumentException.ThrowIfNullOrWhiteSpace(peerId);
        return new MediaProducerPayload(
            Serialize(new[]
            {
                new VideoEncodingPayload(
                    Rid: layer.Rid,
                    MinBitrate: BoundedScreenMinBitrate(layer.MaxBitrateBps),
                    MaxBitrate: layer.MaxBitrateBps,
                    MaxFramerate: layer.Fps,
                    ScaleResolutionDownBy: 1.0d,
                    Active: true)
            }),
            Serialize(new VideoCodecOptionsPayload(ToKbpsAtLeastOne(layer.MaxBitrateBps))),
            Serialize(new ProducerAppDataPayload(
                Source: "screen",
                Quality: "hd",
                PeerId: peerId,
                Layer: "simulcast")));
    }

    /// <summary>
    /// For 2_500_000 bps, half is 1_250_000, capped to 150_000 as minBitrate, and the start bitrate
    /// is min(600, 2500) = 600 kbps. For 40_000 bps, half is 20_000, raised to 30_000, which stays
    /// under the max.
    /// </summary>
    public static MediaProducerPayload CreateCameraVideo(SimulcastLayerSpec layer, string peerId)
    {
        ValidateLayer(layer);
        ArgumentException.ThrowIfNullOrWhiteSpace(peerId);
        return new MediaProducerPayload(
            Serialize(new[]
            {
                new VideoEncodingPayload(
                    Rid: layer.Rid,
                    MinBitrate: BoundedCameraMinBitrate(layer.MaxBitrateBps),
                    MaxBitrate: layer.MaxBitrateBps,
                    MaxFramerate: layer.Fps,
                    ScaleResolutionDownBy: 1.0d,
                    Active: true)
            }),
            Serialize(new VideoCodecOptionsPayload(Math.Min(
                CameraStartBitrateCapKbps,
                ToKbpsAtLeastOne(layer.MaxBitrateBps)))),
            Serialize(new ProducerAppDataPayload(
                Source: "camera",
                Quality: "detail",
                PeerId: peerId,
                Layer: "camera")));
    }

    /// <summary>
    /// Audio has no codec options, so CodecOptionsJson is null; the caller's audioSource becomes
    /// the app data source.
    /// </summary>
    public static MediaProducerPayload CreateAudio(string audioSource, string peerId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audioSource);
        ArgumentException.ThrowIfNullOrWhiteSpace(peerId);
        return new MediaProducerPayload(
            Serialize(new[] { new AudioEncodingPayload(Active: true) }),
            CodecOptionsJson: null,
            Serialize(new ProducerAppDataPayload(
                Source: audioSource,
                Quality: "audio",
                PeerId: peerId,
                Layer: "audio")));
    }

    /// <summary>
    /// Half the max, raised to at least 30_000, then clamped to the max: 50_000 gives 30_000, and
    /// 20_000 gives 20_000, so the min never exceeds the max.
    /// </summary>
    private static int BoundedScreenMinBitrate(int maxBitrateBps) =>
        Math.Min(maxBitrateBps, Math.Max(MinimumVideoMinBitrateBps, maxBitrateBps / 2));

    /// <summary>
    /// Same as the screen rule, but half the max is first capped at 150_000 before the 30_000 floor
    /// and the final clamp to the max.
    /// </summary>
    private static int BoundedCameraMinBitrate(int maxBitrateBps) =>
        Math.Min(
            maxBitrateBps,
            Math.Max(
                MinimumVideoMinBitrateBps,
                Math.Min(CameraMinBitrateCapBps, maxBitrateBps / 2)));

    /// <summary>
    /// Integer division truncates, so 500 bps would give 0; the floor of 1 keeps the start bitrate
    /// positive.
    /// </summary>
    private static int ToKbpsAtLeastOne(int bitrateBps) => Math.Max(1, bitrateBps / 1_000);

    /// <summary>
    /// Runs before any bitrate math, so the helpers only ever see a positive max bitrate.
    /// </summary>
    private static void ValidateLayer(SimulcastLayerSpec layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentException.ThrowIfNullOrWhiteSpace(layer.Rid);
        if (layer.MaxBitrateBps <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(layer), "layer max bitrate must be positive");
        }
        if (layer.Fps <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(layer), "layer fps must be positive");
        }
    }

    /// <summary>
    /// Property names come from the JsonPropertyName attributes on the records below.
    /// </summary>
    private static string Serialize<T>(T payload) => System.Text.Json.JsonSerializer.Serialize(payload);

    /// <summary>
    /// Both video producers serialize an array holding exactly one of these.
    /// </summary>
    private sealed record VideoEncodingPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("rid")] string Rid,
        [property: System.Text.Json.Serialization.JsonPropertyName("minBitrate")] int MinBitrate,
        [property: System.Text.Json.Serialization.JsonPropertyName("maxBitrate")] int MaxBitrate,
        [property: System.Text.Json.Serialization.JsonPropertyName("maxFramerate")] int MaxFramerate,
        [property: System.Text.Json.Serialization.JsonPropertyName("scaleResolutionDownBy")] double ScaleResolutionDownBy,
        [property: System.Text.Json.Serialization.JsonPropertyName("active")] bool Active);

    private sealed record AudioEncodingPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("active")] bool Active);

    private sealed record VideoCodecOptionsPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("videoGoogleStartBitrate")] int VideoGoogleStartBitrate);

    private sealed record ProducerAppDataPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("source")] string Source,
        [property: System.Text.Json.Serialization.JsonPropertyName("quality")] string Quality,
        [property: System.Text.Json.Serialization.JsonPropertyName("peerId")] string PeerId,
        [property: System.Text.Json.Serialization.JsonPropertyName("layer")] string Layer);
}

/// <summary>
/// Each member is already a JSON string rather than an object graph.
/// </summary>
internal sealed record MediaProducerPayload(
    string EncodingsJson,
    string? CodecOptionsJson,
    string AppDataJson);

public sealed class MediasoupPublisher : IAsyncDisposable
{
    private readonly WebRtcFactory _factory;
    private readonly WebRtcDevice _device;
    private readonly WebRtcMediaTrack _videoTrack;
    private readonly WebRtcMediaTrack _cameraVideoTrack;
    private readonly WebRtcMediaTrack _audioTrack;
    /// <summary>
    /// Nullable only so disposal can drop it; the push path uses the null-forgiving operator
    /// because _disposed is checked first under the same lock.
    /// </summary>
    private Pcm10MsPacketizer? _audioPackets;
    private readonly object _audioGate = new();
    private bool _disposed;

    /// <summary>
    /// Ordinal comparison; duplicate RIDs in the constructor's layers collapse into one entry.
    /// </summary>
    private readonly HashSet<string> _layerRids = new(StringComparer.Ordinal);

    public WebRtcFactory Factory => _factory;
    public WebRtcDevice Device => _device;
    public WebRtcMediaTrack VideoTrack => _videoTrack;
    public WebRtcMediaTrack CameraVideoTrack => _cameraVideoTrack;
    public WebRtcMediaTrack AudioTrack => _audioTrack;

    public MediasoupPublisher(SimulcastLayerSpec[] layers, bool enableAudio)
    {
        _factory = WebRtcFactory.Create();
        _device = WebRtcDevice.Create(_factory);
        _videoTrack = WebRtcMediaTrack.CreateVideo(_factory);
        _cameraVideoTrack = WebRtcMediaTrack.CreateVideo(_factory);
        _audioTrack = WebRtcMediaTrack.CreateAudio(_factory);
        // Each packet the packetizer emits goes to the audio track with a timestamp argument of 0.
        _audioPackets = new Pcm10MsPacketizer(new PcmPacketSink((ReadOnlySpan<short> packet) => _audioTrack.PushAudioPcm(packet, 0L)));

        // layers must not be null; the screen and camera paths both use these RIDs.
        foreach (var layer in layers)
        {
            _layerRids.Add(layer.Rid);
        }
    }

    /// <summary>
    /// Pushes one Annex-B NALU frame into the libwebrtc H264 track for the simulcast layer.
    /// </summary>
    public void PushVideoNalu(EncodedVideoFrame frame)
    {
        // Frames for an unconfigured RID are dropped silently rather than rejected.
        if (!_layerRids.Contains(frame.Rid))
        {
            return;
        }

        // Converts the capture timestamp to the 90 kHz RTP video clock.
        var rtpTs90k = CaptureTimestamp.To90Khz(frame.Timestamp);
        _videoTrack.PushVideoEncoded(
            frame.Rid,
            frame.NalUnits.Span,
            rtpTs90k,
            frame.IsKeyFrame,
            frame.Width,
            frame.Height);
    }

    public void PushCameraVideoNalu(EncodedVideoFrame frame)
    {
        // Checks the same RID set as the screen path, so camera layers must also appear in the
        // constructor's layers.
        if (!_layerRids.Contains(frame.Rid)) return;
        var rtpTs90k = CaptureTimestamp.To90Khz(frame.Timestamp);
        _cameraVideoTrack.PushVideoEncoded(
            frame.Rid,
            frame.NalUnits.Span,
            rtpTs90k,
            frame.IsKeyFrame,
            frame.Width,
            frame.Height);
    }

    /// <summary>
    /// Pushes PCM audio (mono, 48 kHz, S16) into the libwebrtc audio frame source.
    /// </summary>
    public void PushAudioPcm(ReadOnlySpan<short> mono48k)
    {
        lock (_audioGate)
        {
            // Checked inside the lock so no push can reach the packetizer after disposal has
            // cleared it.
            ObjectDisposedException.ThrowIf(_disposed, this);
            _audioPackets!.Push(mono48k);
        }
    }

    public ValueTask DisposeAsync()
    {
        // Holding the audio lock means a push already in progress finishes before the audio track
        // is disposed; a repeated call returns at once.
        lock (_audioGate)
        {
            if (_disposed)
            {
                return ValueTask.CompletedTask;
            }
            _disposed = true;
            _audioPackets = null;
            _audioTrack.Dispose();
        }
        // The video tracks, then the device, then the factory are released last, because they were
        // all created from the factory.
        _cameraVideoTrack.Dispose();
        _videoTrack.Dispose();
        _device.Dispose();
        _factory.Dispose();
        return ValueTask.CompletedTask;
    }
}
