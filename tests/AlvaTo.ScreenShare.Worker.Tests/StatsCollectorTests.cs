using AlvaTo.ScreenShare.Worker.Commands;

namespace AlvaTo.ScreenShare.Worker.Tests;

public class StatsCollectorTests
{
    /// <summary>
    /// Time moves only when a test advances Now, so each window length is exact.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void Sample_reports_per_layer_bytes_fps_and_frames_and_resets_the_window()
    {
        var clock = new ManualClock();
        using var collector = new StatsCollector(clock);
        var samples = new List<StatsSnapshot>();
        collector.SampleProduced += (_, s) => samples.Add(s);
        collector.Start();
        collector.Stop();

        for (var i = 0; i < 90; i++)
        {
            collector.AddFrame("r2");
            collector.AddBytes("r2", 1000);
        }
        for (var i = 0; i < 15; i++)
        {
            collector.AddFrame("r0");
            collector.AddBytes("r0", 200);
        }
        collector.SetRttMs(42);
        clock.Now += TimeSpan.FromSeconds(3);
        collector.SampleNow();

        var first = Assert.Single(samples);
        Assert.Equal(3.0, first.WindowSeconds);
        // 90 × 1000 + 15 × 200 = 93,000 bytes.
        Assert.Equal(93_000, first.TotalBytesSent);
        Assert.Equal(42, first.RttMs);
        Assert.Equal("r2", first.CurrentLayer);
        // r0 comes first although r2 sent first.
        Assert.Equal(new[] { "r0", "r2" }, first.Layers.Select(l => l.Rid));
        // 15 frames in 3 s is 5 fps; 90 frames in 3 s is 30 fps.
        Assert.Equal(new LayerStats("r0", 3000, 3000, 5.0, 15), first.Layers[0]);
        Assert.Equal(new LayerStats("r2", 90_000, 90_000, 30.0, 90), first.Layers[1]);

        // Only r0 sends in the next window: the cumulative bytes stay, the window figures restart.
        collector.AddFrame("r0");
        collector.AddBytes("r0", 500);
        clock.Now += TimeSpan.FromSeconds(2);
        collector.SampleNow();

        var second = samples[1];
        Assert.Equal("r0", second.CurrentLayer);
        // 3000 + 500 cumulative, 500 in the window, and 1 frame in 2 s is 0.5 fps.
        Assert.Equal(new LayerStats("r0", 3500, 500, 0.5, 1), second.Layers[0]);
        Assert.Equal(new LayerStats("r2", 90_000, 0, 0.0, 0), second.Layers[1]);
    }

    [Fact]
    public void AddBytes_ignores_empty_counts_and_rejects_a_blank_rid()
    {
        using var collector = new StatsCollector(new ManualClock());
        // A zero count is ignored without regard to the rid, so even null passes; a blank rid with
        // bytes throws.
        collector.AddBytes(null!, 0);
        Assert.Throws<ArgumentException>(() => collector.AddBytes(" ", 10));
    }
}
