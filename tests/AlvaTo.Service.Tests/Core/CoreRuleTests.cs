using System.Text;
using AlvaTo.Common.Bridge;
using AlvaTo.Common.Events;
using AlvaTo.Service.Auth;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Guards;
using AlvaTo.Service.Ipc;
using AlvaTo.Service.Lockdown;
using AlvaTo.Service.Policy;
using Serilog.Core;

namespace AlvaTo.Service.Tests.Core;

/// <summary>Rules and refusals the Core IPC jobs rest on.</summary>
public sealed class CoreRuleTests
{
    /// <summary>A digest no passcode is known for: escape is enabled, yet nothing is accepted.</summary>
    private static readonly string UnknownDigest = new('0', 64);

    /// <summary>
    /// A fixed instant, so token expiry and lockout times do not depend on the real clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 9, 0, 0, TimeSpan.Zero);

    private static string Jwt(string claimsJson)
    {
        // Encodes each segment as base64url with no padding, the form JWT segments use.
        static string Segment(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return $"{Segment("{\"alg\":\"none\"}")}.{Segment(claimsJson)}.sig";
    }

    [Fact]
    public void JwtClaimsParser_ReadsClientId_AndRejectsExpiredOrMalformedTokens()
    {
        // A numeric clientId 42 comes back as the string "42"; the token expires 5 minutes after
        // Now.
        var live = JwtClaimsParser.GetIdentity(Jwt($"{{\"clientId\":42,\"exp\":{Now.AddMinutes(5).ToUnixTimeSeconds()}}}"), Now);
        Assert.Equal("42", live?.ClientId);

        // Expired by one second at Now, so there is no identity.
        Assert.Null(JwtClaimsParser.GetIdentity(Jwt($"{{\"clientId\":\"c1\",\"exp\":{Now.AddSeconds(-1).ToUnixTimeSeconds()}}}"), Now));
        // Two segments instead of three.
        Assert.Null(JwtClaimsParser.GetIdentity("only.two", Now));
        // The claims segment is not valid base64url.
        Assert.Null(JwtClaimsParser.GetIdentity("a.%%%.c", Now));
        // Claims with no clientId give no identity.
        Assert.Null(JwtClaimsParser.GetIdentity(Jwt("{\"sub\":\"no-client\"}"), Now));
    }

    [Fact]
    public async Task AuthTokenSet_CallsOnClearedOnlyWhenTheClientChanges()
    {
        var ipc = new RecordingIpcServer();
        var cleared = 0;
        using var handlers = new AuthIpcHandlers(ipc, new InMemoryTokenStore(), Logger.None, _ => { cleared++; return Task.CompletedTask; });
        await handlers.StartAsync(default);

        // Moving from no client to c1 counts as a change: cleared becomes 1.
        await ipc.CallAsync("auth.token.set", new { token = Jwt("{\"clientId\":\"c1\"}") });
        // A new token for the same client c1 leaves cleared at 1.
        await ipc.CallAsync("auth.token.set", new { token = Jwt("{\"clientId\":\"c1\",\"n\":2}") });
        Assert.Equal(1, cleared);
        await ipc.CallAsync("auth.token.set", new { token = Jwt("{\"clientId\":\"c2\"}") });
        Assert.Equal(2, cleared);

        // An empty token is a bad request.
        var bad = await ipc.CallAsync("auth.token.set", new { token = "" });
        Assert.Equal("bad_request", bad.Str("code"));
    }

    [Fact]
    public void PasscodeValidator_LocksOutAfterFiveWrongTries_UntilFiveMinutesPass()
    {
        var clock = new ManualClock(Now);
        var validator = new PasscodeValidator(BuildChannelId.Debug, UnknownDigest, clock);

        // Five wrong tries are each Invalid; the sixth is LockedOut.
        for (var i = 0; i < 5; i++)
            Assert.Equal(ValidationResult.Invalid, validator.Validate("wrong"));
        Assert.Equal(ValidationResult.LockedOut, validator.Validate("wrong"));

        // After exactly 5 minutes the lockout has ended, and a wrong try is Invalid again.
        clock.Now += TimeSpan.FromMinutes(5);
        Assert.Equal(ValidationResult.Invalid, validator.Validate("wrong"));
    }

    [Fact]
    public void PasscodeValidator_IsDisabledOnStableOrWithoutAValidDigest()
    {
        // Stable stays disabled even when a digest is given.
        Assert.Equal(ValidationResult.Disabled, new PasscodeValidator(BuildChannelId.Stable, UnknownDigest).Validate("x"));
        Assert.Equal(ValidationResult.Disabled, new PasscodeValidator(BuildChannelId.Debug, null).Validate("x"));
        // "abc" is not a valid digest, so escape stays disabled.
        Assert.Equal(ValidationResult.Disabled, new PasscodeValidator(BuildChannelId.Debug, "abc").Validate("x"));
    }

    [Fact]
    public async Task LockdownEscape_WrongPasscodeOnAnEnabledValidator_CountsAnAttemptAndKeepsLockdown()
    {
        var ipc = new RecordingIpcServer();
        using var policy = new PolicyEngine([], Logger.None);
        policy.SetMode(PolicyMode.Proctoring, "exam");
        var orchestrator = new LockdownOrchestrator(policy, new ClassroomSessionState(),
            new GuardOrchestrator([], new InProcessEventBus(Logger.None), Logger.None), ipc, Logger.None);
        var handler = new LockdownEscapeHandler(ipc, new PasscodeValidator(BuildChannelId.Debug, UnknownDigest), orchestrator, Logger.None);
        await handler.StartAsync(default);

        // Capital-P "Passcode" still reaches the validator, because a missing passcode would give
        // bad_request instead.
        var reply = await ipc.CallAsync("lockdown.escape", new { Passcode = "1234" });

        Assert.Equal("invalid_passcode", reply.Str("code"));
        // The wrong passcode counts one attempt and leaves the mode at Proctoring.
        Assert.Equal(1, handler.FailedAttempts);
        Assert.Equal(PolicyMode.Proctoring, policy.Mode);
    }

    [Fact]
    public void TrySetInteractiveMode_RefusesProctoringAndAnyDowngradeOfProctoring()
    {
        using var policy = new PolicyEngine([], Logger.None);
        // Proctoring cannot be entered through the interactive path.
        Assert.False(policy.TrySetInteractiveMode(PolicyMode.Proctoring, "ui"));
        Assert.Equal(PolicyMode.Idle, policy.Mode);

        Assert.True(policy.SetMode(PolicyMode.Proctoring, "exam"));
        // Once in Proctoring, neither the interactive path nor SetMode can leave it.
        Assert.False(policy.TrySetInteractiveMode(PolicyMode.FocusTime, "ui"));
        Assert.False(policy.SetMode(PolicyMode.Idle, "ui"));
        Assert.Equal(PolicyMode.Proctoring, policy.Mode);
    }

    [Fact]
    public async Task ClassState_DuringProctoring_IsForbiddenAndBadPayloadIsRejected()
    {
        var ipc = new RecordingIpcServer();
        using var policy = new PolicyEngine([], Logger.None);
        var classroom = new ClassroomSessionState();
        await new ClassStateIpcHandlers(ipc, classroom, policy, Logger.None).StartAsync(default);

        // active = 2 is not a boolean, so the request is rejected before any mode check.
        Assert.Equal("bad_request", (await ipc.CallAsync("class.state.set", new { active = 2 })).Str("code"));
        policy.SetMode(PolicyMode.Proctoring, "exam");
        // The alternate classActive name with a string value is read, then refused because
        // Proctoring is on.
        var refused = await ipc.CallAsync("class.state.set", new { classActive = "true" });

        Assert.Equal("forbidden", refused.Str("code"));
        Assert.Equal(PolicyMode.Proctoring, policy.Mode);
        // The refused request leaves the class flag unchanged.
        Assert.False(classroom.IsClassActive);
    }

    [Fact]
    public async Task LockdownExit_ReturnsToFocusTimeDuringAClass()
    {
        using var policy = new PolicyEngine([], Logger.None);
        var classroom = new ClassroomSessionState();
        // The class is active before exit, so exit returns to FocusTime instead of Idle.
        classroom.SetClassActive(true);
        policy.SetMode(PolicyMode.Proctoring, "exam");
        var orchestrator = new LockdownOrchestrator(policy, classroom,
            new GuardOrchestrator([], new InProcessEventBus(Logger.None), Logger.None), new RecordingIpcServer(), Logger.None);

        await orchestrator.ExitAsync(default);

        Assert.Equal(PolicyMode.FocusTime, policy.Mode);
    }
}
