using AlvaTo.Common.Bridge;
using AlvaTo.Common.Events;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Guards;
using AlvaTo.Service.Ipc;
using AlvaTo.Service.Lockdown;
using AlvaTo.Service.Policy;
using Serilog.Core;

namespace AlvaTo.Service.Tests.Core;

public sealed class LockdownAndPolicyModeTests
{
    [Fact]
    public async Task LockdownEscape_AsBuiltInProgram_RefusesMissingAndWrongPasscodes()
    {
        var ipc = new RecordingIpcServer();
        using var policy = new PolicyEngine([], Logger.None);
        Assert.True(policy.SetMode(PolicyMode.Proctoring, "exam"));
        var orchestrator = new LockdownOrchestrator(policy, new ClassroomSessionState(),
            new GuardOrchestrator([], new InProcessEventBus(Logger.None), Logger.None), ipc, Logger.None);
        // Built as Program builds it: the build's channel and no provisioned digest.
        var validator = new PasscodeValidator(NativeClientIdentity.FromAssembly(typeof(AlvaTo.Service.Program).Assembly).BuildChannel, null);
        var handler = new LockdownEscapeHandler(ipc, validator, orchestrator, Logger.None);
        await handler.StartAsync(default);

        // No parameters give bad_request, ahead of any check on whether escape is enabled.
        var missing = await ipc.CallAsync("lockdown.escape");
        Assert.Equal("error", missing.Kind);
        Assert.Equal("bad_request", missing.Str("code"));

        var wrong = await ipc.CallAsync("lockdown.escape", new { passcode = "1234" });
        Assert.Equal("error", wrong.Kind);
        // With no digest the validator is disabled whatever the channel, so the passcode is never
        // compared.
        Assert.Equal("escape_disabled", wrong.Str("code"));
        Assert.Equal(PolicyMode.Proctoring, policy.Mode);
    }

    [Fact]
    public async Task PolicyModeChange_RaisesChangedAndBroadcastsModeChanged()
    {
        var ipc = new RecordingIpcServer();
        using var policy = new PolicyEngine([], Logger.None);
        using var broadcaster = new PolicyChangeBroadcaster(ipc, policy, [], Logger.None);
        await broadcaster.StartAsync(default);
        PolicyChangedEventArgs? raised = null;
        // The handler is attached after the broadcaster starts; Changed is checked right after
        // SetMode returns.
        policy.Changed += (_, e) => raised = e;

        Assert.True(policy.SetMode(PolicyMode.Proctoring, "exam.start"));

        Assert.NotNull(raised);
        Assert.Equal((PolicyMode.Idle, PolicyMode.Proctoring), (raised!.OldMode, raised.NewMode));
        // The broadcast can arrive after SetMode returns, so the test polls for it.
        var evt = await ipc.WaitForBroadcastAsync(PolicyChangeBroadcaster.ModeChangedMethod);
        // Modes go out as enum names.
        Assert.Equal("Idle", evt.Str("oldMode"));
        Assert.Equal("Proctoring", evt.Str("newMode"));
        Assert.Equal("exam.start", evt.Str("reason"));
        await broadcaster.StopAsync(default);
    }
}
