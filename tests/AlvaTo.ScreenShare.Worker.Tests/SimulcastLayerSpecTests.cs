using AlvaTo.Common.Media;
using AlvaTo.ScreenShare.Worker.Encoding;

namespace AlvaTo.ScreenShare.Worker.Tests;

public class SimulcastLayerSpecTests
{
    [Fact]
    public void ForQualityProfile_builds_one_layer_per_spatial_layer_topped_by_the_profile()
    {
        var layers = SimulcastLayerSpec.ForQualityProfile(2560, 1440, StreamQualityProfile.For(StreamQualityTier.Normal));

        Assert.Equal(2, layers.Length);
        var top = layers[^1];
        // The 2560x1440 monitor is larger, so the profile's size, rate and bitrate top the layers.
        Assert.Equal((1280, 720, 15, 1_200_000), (top.TargetWidth, top.TargetHeight, top.Fps, top.MaxBitrateBps));
        Assert.Equal("r1", top.Rid);
        // 30 frames at 15 fps is a keyframe every 2 seconds.
        Assert.Equal(30, top.KeyframeIntervalFrames);
        // Each lower layer is half the size and a quarter of the bitrate of the one above.
        Assert.Equal(640, layers[^2].TargetWidth);
        // 1280 / 2 = 640 and 1,200,000 / 4 = 300,000.
        Assert.Equal(300_000, layers[^2].MaxBitrateBps);
    }

    [Fact]
    public void Proctoring_profile_keeps_its_low_frame_rate_and_never_exceeds_the_monitor()
    {
        var layers = SimulcastLayerSpec.ForQualityProfile(1366, 768, StreamQualityProfile.Proctoring);

        Assert.Equal(new[] { "r0", "r1", "r2" }, layers.Select(l => l.Rid));
        // The top layer never exceeds the monitor; here it is exactly 1366x768.
        Assert.Equal((1366, 768), (layers[2].TargetWidth, layers[2].TargetHeight));
        Assert.All(layers, l => Assert.Equal(5, l.Fps));
        // Halving 1366 gives 683, so this holds only if the lower layer sizes are rounded to even.
        Assert.All(layers, l => Assert.True(l.TargetWidth % 2 == 0 && l.TargetHeight % 2 == 0));
    }

    [Fact]
    public void DefaultLayers_cap_the_top_layer_at_the_height_limit_keeping_the_aspect()
    {
        var layers = SimulcastLayerSpec.DefaultLayers(3840, 2160, maxHeight: 1080);

        Assert.Equal((1920, 1080), (layers[^1].TargetWidth, layers[^1].TargetHeight));
        // The bottom layer is a quarter of the capped top in each dimension: 1920 / 4 = 480, 1080
        // / 4 = 270.
        Assert.Equal((480, 270), (layers[0].TargetWidth, layers[0].TargetHeight));
    }

    [Fact]
    public void CameraLayer_follows_the_camera_size_and_a_lower_profile_frame_rate()
    {
        var camera = SimulcastLayerSpec.CameraLayer(1280, 720, StreamQualityProfile.Proctoring);

        Assert.Equal((1280, 720, 5), (camera.TargetWidth, camera.TargetHeight, camera.Fps));
        // Without a profile the camera layer runs at 30 fps.
        Assert.Equal(30, SimulcastLayerSpec.CameraLayer(640, 480, null).Fps);
    }
}
