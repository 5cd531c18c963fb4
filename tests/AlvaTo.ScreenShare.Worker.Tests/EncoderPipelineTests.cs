using AlvaTo.ScreenShare.Worker.Capture;
using AlvaTo.ScreenShare.Worker.Encoding;
using AlvaTo.WebRTC;
using Serilog;
using Vortice.Direct3D11;

namespace AlvaTo.ScreenShare.Worker.Tests;

public class EncoderPipelineTests
{
    private sealed class FakeEncoder(SimulcastLayerSpec layer) : IVideoEncoder
    {
        public int KeyframeRequests;
        public Action? RatesSet;
        public List<(int Bitrate, int Framerate)> Rates { get; } = [];

        public SimulcastLayerSpec Layer => layer;
        public event EventHandler<EncodedVideoFrame>? FrameEncoded { add { } remove { } }
        public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
        public Task EncodeAsync(ID3D11Texture2D sourceTexture, TimeSpan timestamp, CancellationToken ct) => Task.CompletedTask;
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
        public void RequestKeyframe() => KeyframeRequests++;
        public bool TrySetRates(int bitrateBps, int framerate)
        {
            Rates.Add((bitrateBps, framerate));
            RatesSet?.Invoke();
            return true;
        }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>A texture on no native object whose release is counted instead of reaching COM.</summary>
    private sealed class ReleaseCountingTexture() : ID3D11Texture2D(1)
    {
        public int Releases;
        protected override void DisposeCore(IntPtr nativePointer, bool disposing) => Releases++;
    }

    private static readonly SimulcastLayerSpec Layer = new("r0", 640, 360, 30, 800_000, 60);

    private static async Task<(EncoderPipeline Pipeline, FakeEncoder Encoder)> StartAsync(bool allowDynamic = true)
    {
        var (pipeline, encoders) = await StartLayersAsync([Layer], allowDynamic);
        return (pipeline, encoders[0]);
    }

    private static async Task<(EncoderPipeline Pipeline, List<FakeEncoder> Encoders)> StartLayersAsync(
        SimulcastLayerSpec[] layers, bool allowDynamic = true)
    {
        var encoders = new List<FakeEncoder>();
        // No native device exists here: the wrapper is never called into, because the pipeline is
        // not configured and its downscaler therefore hands back no frame to encode.
        var pipeline = new EncoderPipeline(
            new ID3D11Device(IntPtr.Zero),
            layers,
            new LoggerConfiguration().CreateLogger(),
            (layer, _) =>
            {
                encoders.Add(new FakeEncoder(layer));
                return Task.FromResult<IVideoEncoder>(encoders[^1]);
            },
            allowDynamicLayerConfiguration: allowDynamic);
        await pipeline.StartAsync(CancellationToken.None);
        return (pipeline, encoders);
    }

    private static Task FrameAt(EncoderPipeline pipeline, double ms) =>
        pipeline.OnCapturedFrameAsync(
            new CapturedFrame(new ID3D11Texture2D(IntPtr.Zero), 1280, 720, TimeSpan.FromMilliseconds(ms)),
            CancellationToken.None);

    [Fact]
    public async Task Frames_inside_the_layer_interval_are_dropped_but_still_carry_a_pending_keyframe_request()
    {
        var (pipeline, encoder) = await StartAsync();
        await using var _ = pipeline;

        await FrameAt(pipeline, 0);            // accepted, next frame due at 33.3 ms
        pipeline.RequestKeyframe("r0");
        await FrameAt(pipeline, 10);           // dropped: the request goes to the encoder here
        await FrameAt(pipeline, 20);           // dropped, nothing pending
        Assert.Equal(1, encoder.KeyframeRequests);

        await FrameAt(pipeline, 40);           // accepted, next due at 73.3 ms
        pipeline.RequestKeyframe("r0");
        await FrameAt(pipeline, 50);           // dropped again, which shows the 40 ms frame was taken
        Assert.Equal(2, encoder.KeyframeRequests);

        pipeline.RequestKeyframe("unknown");
        await FrameAt(pipeline, 60);
        Assert.Equal(2, encoder.KeyframeRequests);
        Assert.Empty(encoder.Rates);
    }

    [Fact]
    public async Task Encoder_control_lowers_the_rates_and_the_pacing_follows()
    {
        var (pipeline, encoder) = await StartAsync();
        await using var _ = pipeline;

        pipeline.HandleEncoderControl(new WebRtcFactory.EncoderControlRequest("r0", RequestKeyframe: true, 500_000, 10));
        await FrameAt(pipeline, 0);            // rates applied, accepted; at 10 fps the next is due at 100 ms
        await FrameAt(pipeline, 50);           // dropped: forwards the keyframe request
        Assert.Equal([(500_000, 10)], encoder.Rates);
        Assert.Equal(1, encoder.KeyframeRequests);

        pipeline.RequestKeyframe("r0");
        await FrameAt(pipeline, 70);           // at 30 fps this would have been accepted
        Assert.Equal(2, encoder.KeyframeRequests);
    }

    [Fact]
    public async Task Without_dynamic_configuration_only_keyframe_requests_pass()
    {
        var (pipeline, encoder) = await StartAsync(allowDynamic: false);
        await using var _ = pipeline;

        pipeline.HandleEncoderControl(new WebRtcFactory.EncoderControlRequest("r0", RequestKeyframe: true, 500_000, 10));
        await FrameAt(pipeline, 0);
        await FrameAt(pipeline, 10);

        Assert.Empty(encoder.Rates);
        Assert.Equal(1, encoder.KeyframeRequests);
    }

    [Fact]
    public async Task An_inactive_layer_takes_no_frames_and_restarts_from_a_keyframe()
    {
        var (pipeline, encoder) = await StartAsync();
        await using var _ = pipeline;

        pipeline.SetActive(false);
        pipeline.HandleEncoderControl(new WebRtcFactory.EncoderControlRequest("r0", RequestKeyframe: false, 500_000, 10));
        await FrameAt(pipeline, 0);            // inactive: the layer does not take the frame
        Assert.Empty(encoder.Rates);

        pipeline.SetActive(true);              // reactivation asks for a keyframe
        Assert.Equal(1, encoder.KeyframeRequests);
        await FrameAt(pipeline, 10);           // taken: the rates are applied now
        Assert.Equal([(500_000, 10)], encoder.Rates);
    }

    [Fact]
    public async Task Every_layer_works_on_a_live_frame_that_is_released_once_after_all_layers()
    {
        var (pipeline, encoders) = await StartLayersAsync([Layer, Layer with { Rid = "r1" }, Layer with { Rid = "r2" }]);
        await using var _ = pipeline;
        var texture = new ReleaseCountingTexture();
        var releasesSeen = new List<int>();
        foreach (var encoder in encoders)
        {
            // Each layer sets its new rates on the frame's path, just before it scales the texture.
            encoder.RatesSet = () => releasesSeen.Add(texture.Releases);
            pipeline.HandleEncoderControl(new WebRtcFactory.EncoderControlRequest(encoder.Layer.Rid, false, 100_000, 30));
        }

        await pipeline.OnCapturedFrameAsync(new(texture, 1280, 720, TimeSpan.Zero), CancellationToken.None);
        Assert.Equal([0, 0, 0], releasesSeen);
        Assert.Equal(1, texture.Releases);

        var dropped = new ReleaseCountingTexture();  // inside every layer's interval
        await pipeline.OnCapturedFrameAsync(new(dropped, 1280, 720, TimeSpan.FromMilliseconds(10)), CancellationToken.None);
        Assert.Equal(1, dropped.Releases);
    }
}
