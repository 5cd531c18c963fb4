#pragma warning disable CA1416 // WorkerPipeServer is marked Windows-only; it takes its non-Windows pipe path here.
using AlvaTo.Service.Media;
using AlvaTo.Service.ScreenShare;
using Serilog.Core;

namespace AlvaTo.Service.Tests.ScreenShare;

public sealed class WorkerStatsRelayTests
{
    [Fact]
    public async Task Worker_stats_event_is_rebroadcast_as_screenshare_stats_and_sets_route_suppression()
    {
        var pipeName = "alvato-st-" + Guid.NewGuid().ToString("N")[..12];
        await using var server = new WorkerPipeServer(Logger.None, pipeName);
        var ipc = new RecordingLocalIpcServer();
        var quality = new StreamQualityController(Logger.None);
        // The relay is built only for its effects on the server and the quality controller; the
        // instance is discarded.
        _ = new WorkerStatsRelay(server, ipc, Logger.None, quality);

        // Accepting starts before the fake connects and is awaited afterwards, so the connection
        // has a listener.
        var accept = server.StartAsync(CancellationToken.None);
        var worker = await FakeWorker.StartAsync(pipeName);
        await accept;
        try
        {
            // Other events pass by the relay; the read loop handles them in order.
            await worker.SendEventAsync("worker.log", new { text = "ignored" });
            await worker.SendEventAsync(WorkerStatsRelay.WorkerStatsMethod, new
            {
                fps = 12,
                iceRoute = new { localCandidateType = "relay", remoteCandidateType = "srflx" },
            });

            Assert.True(ipc.Broadcasts.TryTake(out var relayed, TimeSpan.FromSeconds(5)));
            Assert.Equal("event", relayed.Kind);
            Assert.Equal(WorkerStatsRelay.ScreenShareStatsMethod, relayed.Method);
            Assert.Equal(12, relayed.Params.GetProperty("fps").GetInt32());
            Assert.Equal("relay", relayed.Params.GetProperty("iceRoute").GetProperty("localCandidateType").GetString());
            // Events are read in order, so worker.log was handled before the stats event; an empty
            // collection shows it was not rebroadcast.
            Assert.Empty(ipc.Broadcasts);
            // No host candidate on either side: the priority boost is suppressed.
            Assert.True(quality.PriorityBoostSuppressed);
        }
        finally
        {
            // The fake worker is ended whether or not the assertions pass.
            worker.Crash();
        }
    }
}
