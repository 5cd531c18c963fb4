#pragma warning disable CA1416 // WorkerPipeServer is marked Windows-only; it takes its non-Windows pipe path here.
using System.Text.Json;
using AlvaTo.Common.Bridge;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Checkin;
using AlvaTo.Service.Media;
using AlvaTo.Service.Policy;
using AlvaTo.Service.ScreenShare;
using Microsoft.Extensions.Hosting;
using Serilog.Core;

namespace AlvaTo.Service.Tests.ScreenShare;

/// <summary>
/// The coordinator supervising a worker through a fake launcher and a real WorkerPipeServer, with
/// a pipe client standing in for the worker.
/// </summary>
public sealed class ScreenShareCoordinatorTests : IAsyncLifetime
{
    /// <summary>
    /// A fresh 12-character suffix for each test instance keeps tests running in parallel from
    /// sharing a pipe.
    /// </summary>
    private readonly string _pipeName = "alvato-ss-" + Guid.NewGuid().ToString("N")[..12];
    private readonly FakeWorkerLauncher _launcher = new();
    private readonly PolicyEngine _policy = new([], Logger.None);
    private readonly StreamQualityController _quality = new(Logger.None);
    /// <summary>
    /// Every consent flag starts off; tests that need the camera update it.
    /// </summary>
    private readonly MutableConsentProvider _consent = new(new Consent(false, false, false, false));
    private WorkerPipeServer _server = null!;
    private ScreenShareCoordinator _coordinator = null!;

    public async Task InitializeAsync()
    {
        _server = new WorkerPipeServer(Logger.None, _pipeName);
        // The server listens before the coordinator starts, so a spawned fake worker has a pipe to
        // connect to.
        await ((IHostedService)_server).StartAsync(CancellationToken.None);
        var sessions = new ProctoringSessionContext();
        // "room-1" and "peer-1" are what the start command must carry and what monitor events are
        // matched against.
        var joined = new JoinedMediaSession(1, null!, "room-1", "peer-1", null);
        _coordinator = new ScreenShareCoordinator(
            new ScreenShareConfig(Enabled: true, MaxHeight: 720, ForceSoftwareEncoder: false),
            _launcher,
            _server,
            _quality,
            _policy,
            sessions,
            new CheckinConsentState(sessions, _consent),
            _consent,
            () => joined,
            Logger.None,
            workerPath: "/fake/Worker/AlvaTo.ScreenShare.Worker",
            pipeName: _pipeName,
            crashBackoff: [TimeSpan.FromMilliseconds(50)],
            crashCooldown: TimeSpan.FromMilliseconds(100));
        await _coordinator.StartAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        // The coordinator stops before the server is disposed, so its stop command can still reach
        // the worker.
        await _coordinator.StopAsync(CancellationToken.None);
        await _server.DisposeAsync();
        _policy.Dispose();
    }

    [Fact]
    public void Teacher_view_request_boosts_quality_only_when_it_targets_this_student()
    {
        // A view request for another peer returns false and leaves the tier at Normal.
        Assert.False(_coordinator.ApplyMonitorEvent("proctoring:view-request", "peer-2", ["peer-2"]));
        Assert.Equal(AlvaTo.Common.Media.StreamQualityTier.Normal, _quality.CurrentTier);

        Assert.True(_coordinator.ApplyMonitorEvent("proctoring:view-request", "peer-1", ["peer-1"]));
        Assert.Equal(AlvaTo.Common.Media.StreamQualityTier.Boost, _quality.CurrentTier);

        Assert.True(_coordinator.ApplyMonitorEvent("proctoring:view-end", "peer-1", ["peer-1"]));
        Assert.Equal(AlvaTo.Common.Media.StreamQualityTier.Normal, _quality.CurrentTier);
    }

    [Fact]
    public async Task Monitor_start_asking_for_the_camera_restarts_the_proctoring_worker_with_the_camera()
    {
        _consent.Update(new Consent(false, false, false, false, CameraStream: true));
        _policy.SetMode(PolicyMode.Proctoring, "test");
        // Camera consent alone does not turn the camera on: the first worker starts without it.
        await WaitUntil(() => _coordinator.IsSharing);

        Assert.True(_coordinator.ApplyMonitorEvent("proctoring:monitor-started", "peer-1", ["peer-1"], requestsCamera: true));
        // The camera request is carried out by spawning a second worker, not by reconfiguring the
        // first one.
        await WaitUntil(() => _launcher.Workers.Count == 2 && _coordinator.IsSharing);

        // Only each worker's first command is checked: the first worker started without the
        // camera, the second with it.
        Assert.Equal([false, true], _launcher.Workers.Select(w => w.Commands.First().Params.GetProperty("enableCamera").GetBoolean()));
    }

    [Fact]
    public async Task FocusTime_starts_worker_with_start_command_and_host_stop_sends_stop()
    {
        _policy.SetMode(PolicyMode.FocusTime, "test");
        await WaitUntil(() => _coordinator.IsSharing);

        var worker = Assert.Single(_launcher.Workers);
        Assert.Equal(("/fake/Worker/AlvaTo.ScreenShare.Worker", _pipeName), Assert.Single(_launcher.Spawns));
        var start = Assert.Single(worker.Commands);
        Assert.Equal(ScreenShareCoordinator.WorkerStartMethod, start.Method);
        Assert.Equal("room-1", start.Params.GetProperty("roomId").GetString());
        Assert.Equal("peer-1", start.Params.GetProperty("peerId").GetString());
        Assert.Equal(720, start.Params.GetProperty("maxHeight").GetInt32());
        // With every consent flag off, FocusTime sends no audio.
        Assert.Equal("none", start.Params.GetProperty("audioMode").GetString());
        Assert.False(start.Params.GetProperty("enableCamera").GetBoolean());
        Assert.Equal(ScreenShareMode.FocusTime, _coordinator.CurrentMode);

        // StopAsync sends the stop command before it returns, as the command list checked next
        // shows.
        await _coordinator.StopAsync(CancellationToken.None);

        Assert.Equal(
            [ScreenShareCoordinator.WorkerStartMethod, ScreenShareCoordinator.WorkerStopMethod],
            worker.Commands.Select(c => c.Method));
        Assert.False(_coordinator.IsSharing);
        Assert.Equal(ScreenShareMode.None, _coordinator.CurrentMode);
    }

    [Fact]
    public async Task Crashed_worker_is_respawned_after_backoff_and_started_again()
    {
        _policy.SetMode(PolicyMode.FocusTime, "test");
        await WaitUntil(() => _coordinator.IsSharing);
        // TryPeek leaves the worker in the queue, so Count still counts both workers after the
        // respawn.
        _launcher.Workers.TryPeek(out var first);

        first!.Crash();
        await WaitUntil(() => _launcher.Workers.Count == 2 && _coordinator.IsSharing);

        var second = _launcher.Workers.Last();
        Assert.Equal(ScreenShareCoordinator.WorkerStartMethod, Assert.Single(second.Commands).Method);
        // The crashed worker received no command after its start.
        Assert.Equal([ScreenShareCoordinator.WorkerStartMethod], first.Commands.Select(c => c.Method));
        Assert.Equal(ScreenShareMode.FocusTime, _coordinator.CurrentMode);
    }

    [Fact]
    public async Task Idle_mode_spawns_no_worker()
    {
        // Nothing changes the mode here, so the reevaluation is called directly.
        await _coordinator.ReevaluateAsync("test", CancellationToken.None);

        Assert.Empty(_launcher.Spawns);
        Assert.False(_coordinator.IsSharing);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // The deadline turns a condition that is never met into a failure instead of a hang.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(20);
        }
    }
}
