using System.Diagnostics;
using System.Reactive.Subjects;
using System.Text.Json;
using AlvaTo.Common.Bridge;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Guards;
using AlvaTo.Service.Guards.Usb;
using AlvaTo.Service.Ipc;
using AlvaTo.Service.Policy;
using AlvaTo.Service.Tests.Guards;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier1;
using AlvaTo.SignalRuntime.Sensors.Tier2;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Velopack;

namespace AlvaTo.Service.Tests.Host;

/// <summary>
/// The host built by the service's own start code (<see cref="Program.CreateHost"/>) on a pipe
/// of the test's own, reached through the common <see cref="PipeClient"/>.
/// </summary>
public sealed class ServiceHostTests
{
    /// <summary>
    /// Every reply, event and connect wait is capped at 5 s.
    /// </summary>
    private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The static constructor runs once, before any test in this class.
    /// </summary>
    static ServiceHostTests()
    {
        // The Windows logon-SID client check cannot run here; the policy's own dev bypass skips it.
        Environment.SetEnvironmentVariable("ALVATO_IPC_DEV_BYPASS", "1");
        // As in Main: Velopack starts first and sets the locator that the host's update manager reads.
        VelopackApp.Build().Run();
    }

    [Fact]
    public Task HealthPing_AnswersOk() => WithHostAsync(async (_, client) =>
    {
        var reply = await client.SendCommandAsync<JsonElement>("health.ping", new { ts = 1 }, s_timeout, default);

        Assert.True(reply.GetProperty("ok").GetBoolean());
    });

    [Fact]
    public Task AuthToken_SetThenGet_ReturnsTheStoredToken() => WithHostAsync(async (_, client) =>
    {
        var set = await client.SendCommandAsync<JsonElement>("auth.token.set", new { token = "abc.def.ghi" }, s_timeout, default);
        var get = await client.SendCommandAsync<JsonElement>("auth.token.get", new { }, s_timeout, default);

        Assert.True(set.GetProperty("ok").GetBoolean());
        Assert.True(get.GetProperty("hasToken").GetBoolean());
        Assert.Equal("abc.def.ghi", get.GetProperty("token").GetString());
    });

    [Fact]
    public Task PolicySetModeNotification_FocusTime_ChangesModeAndBroadcastsIt() => WithHostAsync(async (host, client) =>
    {
        // Continuations run asynchronously, so the test does not resume on the client's receive
        // path.
        var modeChanged = new TaskCompletionSource<RpcEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var subscription = client.SubscribeEvents(new Observer(e =>
        {
            if (e.Method == "mode.changed" && e.Params.GetProperty("newMode").GetString() == "FocusTime")
                modeChanged.TrySetResult(e);
        }));

        // A notification gets no reply, so the test waits for the broadcast mode.changed.
        await client.SendNotifyAsync("policy.setMode", new { mode = "FocusTime", why = "test" }, default);

        await modeChanged.Task.WaitAsync(s_timeout);
        Assert.Equal(PolicyMode.FocusTime, host.Services.GetRequiredService<PolicyEngine>().Mode);
    });

    [Fact]
    public Task PolicySetMode_Proctoring_IsRefused() => WithHostAsync(async (host, client) =>
    {
        // Proctoring cannot be entered over this command. The call fails with "forbidden" and the
        // mode stays unchanged.
        var error = await Assert.ThrowsAsync<RpcErrorException>(() =>
            client.SendCommandAsync<JsonElement>("policy.setMode", new { mode = "Proctoring" }, s_timeout, default));

        Assert.Equal("forbidden", error.ErrorCode);
        Assert.NotEqual(PolicyMode.Proctoring, host.Services.GetRequiredService<PolicyEngine>().Mode);
    });

    [Fact]
    public Task EventPublishedOnTheBus_ReachesTheSubscribedClient() => WithHostAsync(async (host, client) =>
    {
        var received = new TaskCompletionSource<RpcEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var subscription = client.SubscribeEvents(new Observer(e =>
        {
            if (e.Method == "tamper.process.blocked")
                received.TrySetResult(e);
        }));

        // The event enters the bus directly, not over the pipe, and must still reach pipe
        // subscribers.
        var published = "evt-1".WithParams("event", "tamper.process.blocked", new { processName = "taskmgr.exe" });
        await host.Services.GetRequiredService<IEventBus>().PublishAsync(published);

        var envelope = await received.Task.WaitAsync(s_timeout);
        Assert.Equal("taskmgr.exe", envelope.Params.GetProperty("processName").GetString());
    });

    [Fact]
    public Task AnalysisPipe_CameraFrame_IsPulledCompletedAndReachesReporterAndSensorBus() => WithHostAsync(async (host, _) =>
    {
        // An active session and this consent must be in place before the camera offers frames.
        host.Services.GetRequiredService<ProctoringSessionContext>().Update("S1", "c1", null, null, null, "active", "test", DateTimeOffset.UtcNow);
        host.Services.GetRequiredService<MutableConsentProvider>().Update(new Consent(true, false, false, false));
        var samples = new List<RawEvent>();
        using var subscription = host.Services.GetRequiredService<ISensorBus>().Events.Subscribe(samples.Add);
        // Same suffix as the analysis pipe name WithHostAsync passes to the host.
        await using var analysis = new PipeClient(host.Services.GetRequiredService<ILocalIpcServer>().PipeName + ".analysis");
        await analysis.ConnectAsync(s_timeout, default);

        // The camera (off Windows the stand-in) starts once the exchange is active and offers its frames.
        var deadline = DateTime.UtcNow + s_timeout;
        ProctoringAnalysisReply? pulled;
        // Pulls every 20 ms until a frame arrives or the deadline passes. Without a frame, the
        // dereference below fails the test.
        while ((pulled = await analysis.SendCommandAsync<ProctoringAnalysisReply>(ProctoringAnalysisProtocol.Pull, new { }, s_timeout, default))?.Frame is null
            && DateTime.UtcNow < deadline)
            await Task.Delay(20);
        // Returning the pulled frame's ticket ties these metrics to that frame.
        var completion = new ProctoringAnalysisCompletion(pulled!.Frame!.Ticket, new ProctoringVisionMetrics(1, 0.1, 0.2, 0, 0.2, 0.1, 12));
        var completed = await analysis.SendCommandAsync<JsonElement>(ProctoringAnalysisProtocol.Complete, completion, s_timeout, default);

        // Three bytes per pixel. For example, 640 by 480 gives 921,600 bytes.
        Assert.Equal(pulled.Frame.Width * pulled.Frame.Height * 3, pulled.Frame.Rgb.Length);
        Assert.True(completed.GetProperty("applied").GetBoolean());
        Assert.Equal(1, host.Services.GetRequiredService<NativeProctoringSensorReporter>().GetDiagnostics().Camera.Valid);
        Assert.Contains(samples, sample => sample is HeadPoseRawEvent);
    });

    [Fact]
    public Task UsbInsertionFromAnAttachedSensor_InStrictMode_PublishesTheGuardsBlockEvent() => WithHostAsync(async (host, _) =>
    {
        var blocked = new TaskCompletionSource<RpcEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The subscription comes before strict mode is applied, so the block event cannot be
        // missed.
        using var subscription = host.Services.GetRequiredService<IEventBus>().Subscribe((e, _) =>
        {
            if (e.Method == UsbGuard.EventMethod) blocked.TrySetResult(e);
            return Task.CompletedTask;
        });
        var sensor = new Subject<RawEvent>();
        // A sensor added after start must still feed the guards.
        host.Services.GetRequiredService<ISensorBus>().Add(new Sensor(sensor));
        // Strict mode is turned on, under which a USB insertion is blocked.
        await host.Services.GetRequiredService<GuardOrchestrator>().ApplyAsync(true, default);

        sensor.OnNext(new UsbDeviceRawEvent(DateTimeOffset.UtcNow, @"USB\VID_0781&PID_5567\1", "USB stick", "0781", "5567", Inserted: true));

        var envelope = await blocked.Task.WaitAsync(s_timeout);
        Assert.Equal("USB stick", envelope.Params.GetProperty("friendlyName").GetString());
    });

    [ChildProcessFact]
    public Task FocusTimeThroughPolicyEngine_ProcessGuardKillsTheBlockedChildAndSparesAnother() => WithHostAsync(async (host, _) =>
    {
        // Copies of /bin/sleep under names unique to this run, so the guard never touches anyone else's process.
        var dir = Directory.CreateTempSubdirectory("alvato-host-").FullName;
        string tag = Guid.NewGuid().ToString("N")[..8], blocked = "hb" + tag, other = "ho" + tag;
        File.Copy("/bin/sleep", Path.Combine(dir, blocked));
        File.Copy("/bin/sleep", Path.Combine(dir, other));
        using var blockedChild = Process.Start(Path.Combine(dir, blocked), "30");
        using var otherChild = Process.Start(Path.Combine(dir, other), "30");
        try
        {
            var policy = host.Services.GetRequiredService<PolicyEngine>();
            // The entry carries ".exe" while the running copy has no extension.
            policy.ReplaceBlockedProcesses([blocked + ".exe"]);
            // SetMode returns true only when the change is accepted.
            Assert.True(policy.SetMode(PolicyMode.FocusTime, "test"));

            Assert.True(blockedChild.WaitForExit(10_000), "blocked child was not killed");
            Assert.False(otherChild.HasExited);
        }
        finally
        {
            blockedChild.Kill();
            otherChild.Kill();
            Directory.Delete(dir, recursive: true);
        }
    });

    [Fact]
    public Task ProctoringMode_EntersTheLockdownAndLeavingItReleases() => WithHostAsync(async (host, client) =>
    {
        var entered = new TaskCompletionSource<RpcEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        var left = new TaskCompletionSource<RpcEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var subscription = client.SubscribeEvents(new Observer(e =>
        {
            if (e.Method == "policy.changed")
                (e.Params.GetProperty("strict").GetBoolean() ? entered : left).TrySetResult(e);
        }));
        var policy = host.Services.GetRequiredService<PolicyEngine>();
        var guards = host.Services.GetRequiredService<GuardOrchestrator>();
        // The process guard follows Proctoring too: with no session program list it kills only
        // what is not allowed, and an empty allowed list lets everything live.
        Assert.Empty(policy.AllowedProcesses);

        Assert.True(policy.SetMode(PolicyMode.Proctoring, "test"));
        var on = await entered.Task.WaitAsync(s_timeout);
        Assert.Equal("Proctoring", on.Params.GetProperty("mode").GetString());
        Assert.True(guards.IsStrict);

        // Leaving Proctoring needs the transition lock held and the exit flag set.
        using (await policy.AcquireModeTransitionAsync(default))
            Assert.True(policy.SetModeWithinTransition(PolicyMode.Idle, "test", allowProctoringExit: true));
        await left.Task.WaitAsync(s_timeout);
        Assert.False(guards.IsStrict);
    });

    [Fact]
    public Task MicAnalysisConsent_OnStartsAndOffStopsTheMicrophoneAnalysis() => WithHostAsync(async (host, _) =>
    {
        // Sensor events arrive on other threads, hence Interlocked and Volatile.
        var voice = 0;
        var consent = host.Services.GetRequiredService<MutableConsentProvider>();
        using var subscription = host.Services.GetRequiredService<ISensorBus>().Events
            .Subscribe(e => { if (e is VoiceActivityRawEvent) Interlocked.Increment(ref voice); });

        consent.Update(new Consent(false, MicAnalysis: true, false, false));
        var deadline = DateTime.UtcNow + s_timeout;
        while (Volatile.Read(ref voice) == 0 && DateTime.UtcNow < deadline) await Task.Delay(20);
        consent.Update(new Consent(false, MicAnalysis: false, false, false));
        // After consent is withdrawn, the count must not grow over the next 200 ms.
        var atStop = Volatile.Read(ref voice);
        await Task.Delay(200);

        Assert.True(atStop > 0);
        Assert.Equal(atStop, Volatile.Read(ref voice));
    });

    /// <summary>Starts the real host on a fresh pipe, connects one client, and always stops both.</summary>
    private static async Task WithHostAsync(Func<IHost, PipeClient, Task> body)
    {
        // A fresh pipe name per test keeps parallel runs apart.
        var pipeName = "alvato.test." + Guid.NewGuid().ToString("N");
        var logger = new LoggerConfiguration().CreateLogger();
        // The worker and analysis pipes too are the test's own, so no run shares the service's default pipe names.
        var host = Program.CreateHost([], logger, pipeName, "alvato.worker.test." + Guid.NewGuid().ToString("N"), pipeName + ".analysis");
        var client = new PipeClient(pipeName);
        try
        {
            await host.StartAsync();
            await client.ConnectAsync(s_timeout, default);
            await body(host, client);
        }
        finally
        {
            // The client goes first, then the host, and the logger last, so shutdown logging still
            // has a sink.
            await client.DisposeAsync();
            await host.StopAsync();
            host.Dispose();
            await logger.DisposeAsync();
        }
    }

    private sealed class Sensor(IObservable<RawEvent> events) : ISensor
    {
        public IObservable<RawEvent> Events => events;
    }

    /// <summary>
    /// Errors and completion from the subscription are ignored.
    /// </summary>
    private sealed class Observer(Action<RpcEnvelope> onNext) : IObserver<RpcEnvelope>
    {
        public void OnNext(RpcEnvelope value) => onNext(value);

        public void OnError(Exception error) { }

        public void OnCompleted() { }
    }
}
