using System.Diagnostics;
using System.Text.Json;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Guards;
using AlvaTo.Service.Policy;
using AlvaTo.Service.Tests.Guards;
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
            policy.ReplaceBlockedProcesses([blocked + ".exe"]);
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

        using (await policy.AcquireModeTransitionAsync(default))
            Assert.True(policy.SetModeWithinTransition(PolicyMode.Idle, "test", allowProctoringExit: true));
        await left.Task.WaitAsync(s_timeout);
        Assert.False(guards.IsStrict);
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
