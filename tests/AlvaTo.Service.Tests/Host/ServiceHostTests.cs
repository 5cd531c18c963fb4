using System.Text.Json;
using AlvaTo.Common.Bridge;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Policy;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier2;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Tests.Host;

/// <summary>
/// The host built by the service's own start code (<see cref="Program.CreateHost"/>) on a pipe
/// of the test's own, reached through the common <see cref="PipeClient"/>.
/// </summary>
public sealed class ServiceHostTests
{
    private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(5);

    static ServiceHostTests()
    {
        // The Windows logon-SID client check cannot run here; the policy's own dev bypass skips it.
        Environment.SetEnvironmentVariable("ALVATO_IPC_DEV_BYPASS", "1");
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
        var modeChanged = new TaskCompletionSource<RpcEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var subscription = client.SubscribeEvents(new Observer(e =>
        {
            if (e.Method == "mode.changed" && e.Params.GetProperty("newMode").GetString() == "FocusTime")
                modeChanged.TrySetResult(e);
        }));

        await client.SendNotifyAsync("policy.setMode", new { mode = "FocusTime", why = "test" }, default);

        await modeChanged.Task.WaitAsync(s_timeout);
        Assert.Equal(PolicyMode.FocusTime, host.Services.GetRequiredService<PolicyEngine>().Mode);
    });

    [Fact]
    public Task PolicySetMode_Proctoring_IsRefused() => WithHostAsync(async (host, client) =>
    {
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

        var published = "evt-1".WithParams("event", "tamper.process.blocked", new { processName = "taskmgr.exe" });
        await host.Services.GetRequiredService<IEventBus>().PublishAsync(published);

        var envelope = await received.Task.WaitAsync(s_timeout);
        Assert.Equal("taskmgr.exe", envelope.Params.GetProperty("processName").GetString());
    });

    [Fact]
    public Task MicAnalysisConsent_OnStartsAndOffStopsTheMicrophoneAnalysis() => WithHostAsync(async (host, _) =>
    {
        var voice = 0;
        var consent = host.Services.GetRequiredService<MutableConsentProvider>();
        using var subscription = host.Services.GetRequiredService<ISensorBus>().Events
            .Subscribe(e => { if (e is VoiceActivityRawEvent) Interlocked.Increment(ref voice); });

        consent.Update(new Consent(false, MicAnalysis: true, false, false));
        var deadline = DateTime.UtcNow + s_timeout;
        while (Volatile.Read(ref voice) == 0 && DateTime.UtcNow < deadline) await Task.Delay(20);
        consent.Update(new Consent(false, MicAnalysis: false, false, false));
        var atStop = Volatile.Read(ref voice);
        await Task.Delay(200);

        Assert.True(atStop > 0);
        Assert.Equal(atStop, Volatile.Read(ref voice));
    });

    /// <summary>Starts the real host on a fresh pipe, connects one client, and always stops both.</summary>
    private static async Task WithHostAsync(Func<IHost, PipeClient, Task> body)
    {
        var pipeName = "alvato.test." + Guid.NewGuid().ToString("N");
        var logger = new LoggerConfiguration().CreateLogger();
        // The worker pipe too is the test's own, so no run shares the service's default pipe name.
        var host = Program.CreateHost([], logger, pipeName, "alvato.worker.test." + Guid.NewGuid().ToString("N"));
        var client = new PipeClient(pipeName);
        try
        {
            await host.StartAsync();
            await client.ConnectAsync(s_timeout, default);
            await body(host, client);
        }
        finally
        {
            await client.DisposeAsync();
            await host.StopAsync();
            host.Dispose();
            await logger.DisposeAsync();
        }
    }

    private sealed class Observer(Action<RpcEnvelope> onNext) : IObserver<RpcEnvelope>
    {
        public void OnNext(RpcEnvelope value) => onNext(value);

        public void OnError(Exception error) { }

        public void OnCompleted() { }
    }
}
