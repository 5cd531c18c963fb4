using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.ScreenShare;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Velopack;

namespace AlvaTo.Service.Tests.Worker;

/// <summary>
/// The service host built by <see cref="Program.CreateHost"/> on pipes of the test's own, and the
/// real screen-share worker program as the service's build places it (<c>&lt;service output&gt;/Worker/</c>).
/// </summary>
public sealed class WorkerPipeModeTests
{
    /// <summary>
    /// One bound for connecting, requests, the worker's exit and stopping the host.
    /// </summary>
    private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The service's output folder: the test runs from tests/AlvaTo.Service.Tests/bin/&lt;configuration&gt;/net10.0/,
    /// the service builds to 001_AlvaToService/bin/&lt;configuration&gt;/net10.0/.
    /// </summary>
    private static readonly string s_serviceOutput = Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "..", "..", "..", "..", "..", "001_AlvaToService", "bin",
        Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)))!, "net10.0"));

    /// <summary>
    /// Runs once before the class is first used, so both settings are in place before any host is
    /// built.
    /// </summary>
    static WorkerPipeModeTests()
    {
        // The Windows logon-SID client check cannot run here; the policy's own dev bypass skips it.
        Environment.SetEnvironmentVariable("ALVATO_IPC_DEV_BYPASS", "1");
        // As in Main: Velopack starts first and sets the locator that the host's update manager reads.
        VelopackApp.Build().Run();
    }

    [Fact]
    public async Task WorkerStart_ReachesTheWorkerAndItsFailureComesBack_ThenWorkerStopEndsItWithExitCode0()
    {
        // A fresh pipe name per test keeps hosts of parallel tests apart.
        var workerPipe = "alvato-worker-" + Guid.NewGuid().ToString("N");
        await using var service = await StartHostAsync(workerPipe);
        var server = service.Host.Services.GetRequiredService<WorkerPipeServer>();
        var launcher = new WorkerProcessLauncher(service.Logger);
        // The real worker program is started from the service's output, as in production.
        using var worker = await launcher.SpawnAsync(WorkerProcessLauncher.ResolveWorkerPath(s_serviceOutput), workerPipe, default);
        try
        {
            // Waiting also ends if the worker exits early, so the assertion reports that at once
            // instead of after the full timeout.
            await WaitUntilAsync(() => server.IsConnected || worker.HasExited);
            Assert.True(server.IsConnected, "the worker did not connect to the service's worker pipe");

            // worker.start as ScreenShareCoordinator sends it: camelCase, audioMode as a string.
            var start = await server.SendRequestAsync(Command(ScreenShareCoordinator.WorkerStartMethod, new
            {
                roomId = "classroom-101",
                peerId = "student-001",
                audioMode = "microphone",
                audioSource = "mic",
                maxHeight = (int?)null,
                qualityProfile = new { width = 1920, height = 1080, frameRate = 5, bitrateKbps = 1500, spatialLayer = 2, temporalLayer = 0 },
                forceSoftwareEncoder = false,
                enableCamera = false,
                pauseScreenUntilPinned = false,
            }), s_timeout, default);

            // The arguments were read; the publish path then stops at Direct3D 11, which is not here.
            Assert.Equal(RpcKind.Error, start.Kind);
            // The failure comes back as an error reply; the worker keeps running and still answers
            // the stop that follows.
            Assert.Equal("start_failed", start.Params.GetProperty("code").GetString());
            Assert.Contains("d3d11", start.Params.GetProperty("message").GetString());

            // Even after a failed start, stop is answered with a Response and the worker then
            // exits with code 0.
            var stop = await server.SendRequestAsync(Command(ScreenShareCoordinator.WorkerStopMethod, new { }), s_timeout, default);
            Assert.Equal(RpcKind.Response, stop.Kind);

            // WaitForExitAsync throws when this token expires, so a worker that never exits fails
            // the test.
            using var exit = new CancellationTokenSource(s_timeout);
            await worker.WaitForExitAsync(exit.Token);
            Assert.Equal(0, worker.ExitCode);
        }
        finally
        {
            // Covers the case where an assertion failed before the worker exited.
            if (!worker.HasExited) worker.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task WorkerStatsEvent_IsRelayedToIpcClientsAsScreenShareStats()
    {
        var workerPipe = "alvato-worker-" + Guid.NewGuid().ToString("N");
        await using var service = await StartHostAsync(workerPipe);
        // The IPC client connects and subscribes before the worker end sends anything, so the
        // relayed event cannot be missed.
        await using var ipc = new PipeClient(service.IpcPipe);
        await ipc.ConnectAsync(s_timeout, default);
        // Continuations run asynchronously, so the client's event thread does not run the rest of
        // the test.
        var relayed = new TaskCompletionSource<RpcEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var subscription = ipc.SubscribeEvents(new Observer(e =>
        {
            if (e.Method == WorkerStatsRelay.ScreenShareStatsMethod) relayed.TrySetResult(e);
        }));

        // The worker end, framed as the worker's PipeStatsPublisher sends it.
        await using var worker = new NamedPipeClientStream(".", workerPipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        await worker.ConnectAsync((int)s_timeout.TotalMilliseconds);
        // Distinct values, 4096 bytes and layer "h", are checked after the relay.
        var stats = new { at = DateTimeOffset.UnixEpoch, windowSeconds = 1.0, totalBytesSent = 4096L, currentLayer = "h", layers = Array.Empty<object>() };
        // Sent as an event under a fresh id; no reply is expected.
        await PipeFrame.WriteAsync(worker, Guid.NewGuid().ToString("N").WithParams(RpcKind.Event, "worker.stats", stats).ToUtf8Bytes(), default);

        var e = await relayed.Task.WaitAsync(s_timeout);
        Assert.Equal(4096, e.Params.GetProperty("totalBytesSent").GetInt64());
        Assert.Equal("h", e.Params.GetProperty("currentLayer").GetString());
    }

    [Fact]
    public async Task DumpMode_FailsAtDirect3D11WithExitCode1()
    {
        var startInfo = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        // The configuration folder, such as Debug, is taken from the test's own output path, so
        // both projects must be built in the same configuration.
        startInfo.ArgumentList.Add(Path.Combine(s_serviceOutput, WorkerProcessLauncher.WorkerDirectoryName, WorkerProcessLauncher.WorkerAssemblyName + ".dll"));
        startInfo.ArgumentList.Add("dump");
        using var worker = Process.Start(startInfo)!;
        try
        {
            // Reading stdout starts before the exit wait, so a full output pipe cannot keep the
            // worker from exiting.
            var output = worker.StandardOutput.ReadToEndAsync();
            using var exit = new CancellationTokenSource(s_timeout);
            await worker.WaitForExitAsync(exit.Token);

            // The dump failure exits with 1, unlike the 0 of a normal stop.
            Assert.Equal(1, worker.ExitCode);
            Assert.Contains("d3d11", await output);
        }
        finally
        {
            if (!worker.HasExited) worker.Kill(entireProcessTree: true);
        }
    }

    /// <summary>
    /// camelCase options give the field names the worker reads, such as roomId.
    /// </summary>
    private static RpcEnvelope Command(string method, object payload) =>
        RpcEnvelopeExtensions.WithParams(Guid.NewGuid().ToString("N"), RpcKind.Command, method, payload, RpcEnvelopeExtensions.CamelCaseOptions);

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Returns quietly on timeout; the caller's assertion reports the failure.
        var deadline = DateTime.UtcNow + s_timeout;
        while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(50);
    }

    private static async Task<RunningService> StartHostAsync(string workerPipe)
    {
        // A logger with no sinks; RunningService disposes it.
        var logger = new LoggerConfiguration().CreateLogger();
        var ipcPipe = "alvato-test-" + Guid.NewGuid().ToString("N");
        // The test's own pipe names are passed in, so the host does not listen on the regular
        // pipes.
        var host = Program.CreateHost([], logger, ipcPipe, workerPipe);
        await host.StartAsync();
        return new RunningService(host, logger, ipcPipe);
    }

    private sealed record RunningService(IHost Host, Serilog.Core.Logger Logger, string IpcPipe) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            using var stop = new CancellationTokenSource(s_timeout);
            // Stop is bounded by the timeout; the logger is disposed last because the host logs
            // while stopping.
            await Host.StopAsync(stop.Token);
            Host.Dispose();
            await Logger.DisposeAsync();
        }
    }

    private sealed class Observer(Action<RpcEnvelope> onNext) : IObserver<RpcEnvelope>
    {
        public void OnNext(RpcEnvelope value) => onNext(value);

        /// <summary>
        /// Errors and completion are ignored; the test's own timeout reports a missing event.
        /// </summary>
        public void OnError(Exception error) { }

        public void OnCompleted() { }
    }
}
