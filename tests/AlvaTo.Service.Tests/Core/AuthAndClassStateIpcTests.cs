using AlvaTo.Service.Auth;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Ipc;
using AlvaTo.Service.Policy;
using Serilog.Core;

namespace AlvaTo.Service.Tests.Core;

public sealed class AuthAndClassStateIpcTests
{
    [Fact]
    public async Task AuthToken_SetGetClear_RoundTripsThroughTheStore()
    {
        var ipc = new RecordingIpcServer();
        using var handlers = new AuthIpcHandlers(ipc, new InMemoryTokenStore(), Logger.None);
        await handlers.StartAsync(default);

        // A successful set replies with kind "response"; refusals come back as "error".
        Assert.Equal("response", (await ipc.CallAsync("auth.token.set", new { token = "a.b.c" })).Kind);
        var got = await ipc.CallAsync("auth.token.get");
        Assert.True(got.Get("hasToken").GetBoolean());
        Assert.Equal("a.b.c", got.Str("token"));

        Assert.Equal("response", (await ipc.CallAsync("auth.token.clear")).Kind);
        // After clear, only hasToken is checked; no token property is read.
        Assert.False((await ipc.CallAsync("auth.token.get")).Get("hasToken").GetBoolean());
    }

    [Fact]
    public async Task ClassState_SetOnAndLegacyOff_ChangePolicyModeAndClassFlag()
    {
        var ipc = new RecordingIpcServer();
        using var policy = new PolicyEngine([], Logger.None);
        var classroom = new ClassroomSessionState();
        await new ClassStateIpcHandlers(ipc, classroom, policy, Logger.None).StartAsync(default);

        var on = await ipc.CallAsync("class.state.set", new { active = true, reason = "lesson" });
        Assert.Equal("response", on.Kind);
        Assert.Equal("FocusTime", on.Str("mode"));
        Assert.Equal(PolicyMode.FocusTime, policy.Mode);
        Assert.True(classroom.IsClassActive);

        // The legacy name is registered by the same handlers and ends the class, so the mode drops
        // to Idle.
        var off = await ipc.CallAsync("cAPI.setClassOff");
        Assert.Equal("Idle", off.Str("mode"));
        Assert.Equal(PolicyMode.Idle, policy.Mode);
        Assert.False(classroom.IsClassActive);

        // The legacy on name goes back to FocusTime.
        await ipc.CallAsync("cAPI.setClassOn");
        Assert.Equal(PolicyMode.FocusTime, policy.Mode);
    }

    [Fact]
    public async Task ScreenLock_Set_BroadcastsLockChangedAndLegacyNameWorks()
    {
        var ipc = new RecordingIpcServer();
        await new ScreenLockIpcHandlers(ipc, Logger.None).StartAsync(default);

        var reply = await ipc.CallAsync("screen.lock.set", new { locked = true, reason = "exam" });
        Assert.True(reply.Get("accepted").GetBoolean());
        // The first set produces exactly one broadcast.
        var changed = Assert.Single(ipc.Broadcasts);
        Assert.Equal("screen.lock.changed", changed.Method);
        Assert.True(changed.Get("locked").GetBoolean());
        Assert.Equal("exam", changed.Str("reason"));

        // The legacy call sends isScreenLocked as the string "false", and the reply still carries
        // a boolean locked.
        var legacy = await ipc.CallAsync("cAPI.setIsScreenLocked", new { isScreenLocked = "false" });
        Assert.False(legacy.Get("locked").GetBoolean());
        // The legacy call passes no reason, and the broadcast reason is the legacy method name.
        Assert.Equal("cAPI.setIsScreenLocked", ipc.Broadcasts.Last().Str("reason"));
    }
}
