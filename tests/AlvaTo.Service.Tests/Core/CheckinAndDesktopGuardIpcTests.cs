using AlvaTo.Common.Bridge;
using AlvaTo.Common.Checkin;
using AlvaTo.Common.Events;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Checkin;
using AlvaTo.Service.Ipc;
using AlvaTo.Service.Policy;
using Serilog.Core;

namespace AlvaTo.Service.Tests.Core;

public sealed class CheckinAndDesktopGuardIpcTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so these fields never carry sessions or consent
    /// from one test to the next.
    /// </summary>
    private readonly ProctoringSessionContext _sessions = new();
    private readonly MutableConsentProvider _consent = new(new Consent(false, false, false, BehaviorReporting: true));
    private readonly CheckinConsentState _consentState;

    public CheckinAndDesktopGuardIpcTests()
    {
        // The same session context and consent provider are shared with the store and handlers, so
        // a confirmation here is the one they check.
        _consentState = new CheckinConsentState(_sessions, _consent);
    }

    /// <summary>Opens session s1 for client c1 in <paramref name="state"/> and confirms its consent.</summary>
    private void OpenConfirmedSession(string state)
    {
        _sessions.Update("s1", "c1", "g1", "st1", "t1", state, "test", DateTimeOffset.UtcNow);
        // The confirmation is bound to session, client and the generation read just after Update.
        Assert.True(_consentState.Confirm(new CheckinConsentConfirmation("s1", "c1", _sessions.GetSnapshot().Generation)));
    }

    private async Task<RecordingIpcServer> StartCheckinAsync(bool shareReady)
    {
        var ipc = new RecordingIpcServer();
        var store = new CheckinCalibrationStore(_sessions, _consent);
        var submissions = new CheckinSubmissionService(store, new AcceptingPhotoUploader(), _sessions, _consent);
        // Both readiness flags follow shareReady, so one switch decides whether a screen sender
        // counts as ready.
        var share = new CheckinScreenShareResult("s1", "c1", shareReady ? "ready" : "starting", shareReady, shareReady);
        await new CheckinFlowIpcHandlers(ipc, _sessions, _consentState, submissions,
            (_, _) => Task.FromResult(share), _ => share, _consent).StartAsync(default);
        return ipc;
    }

    /// <summary>
    /// Only clientId varies, which lets a test submit as a client that did not confirm.
    /// </summary>
    private static object Submission(string clientId) => new
    {
        sessionId = "s1",
        clientId,
        deviceId = "dev-1",
        calibratedAt = DateTimeOffset.UtcNow,
        metrics = new[] { new { channel = "keyboard", metricName = "inter_key_interval", unit = "ms", median = 140.0, mad = 20.0, sampleCount = 60 } },
        identityPhotoBase64 = "AAAA",
    };

    [Fact]
    public async Task CheckinSubmit_ForTheConfirmedOpenSession_AppliesCalibrationAndPhoto()
    {
        OpenConfirmedSession("waiting");
        var ipc = await StartCheckinAsync(shareReady: true);

        var reply = await ipc.CallAsync("proctoring.checkin.submit", Submission("c1"));

        Assert.Equal("response", reply.Kind);
        Assert.True(reply.Get("photoOk").GetBoolean());
        Assert.True(reply.Get("calibrationAccepted").GetBoolean());
        Assert.Equal("applied", reply.Str("calibrationStatus"));
        // Only the keyboard channel was submitted, so it is the single accepted channel.
        Assert.Equal("keyboard", Assert.Single(reply.Get("acceptedChannels").EnumerateArray()).GetString());
    }

    [Fact]
    public async Task CheckinSubmit_FromAnotherClient_IsRefused()
    {
        OpenConfirmedSession("waiting");
        var ipc = await StartCheckinAsync(shareReady: true);

        // "intruder" is not the client that confirmed s1, so authority is refused.
        var reply = await ipc.CallAsync("proctoring.checkin.submit", Submission("intruder"));

        Assert.Equal("error", reply.Kind);
        Assert.Equal("checkin_authority_required", reply.Str("code"));
    }

    [Fact]
    public async Task CheckinSubmit_WithoutAReadyScreenSender_IsRefused()
    {
        OpenConfirmedSession("waiting");
        var ipc = await StartCheckinAsync(shareReady: false);

        var reply = await ipc.CallAsync("proctoring.checkin.submit", Submission("c1"));

        // With shareReady false, submit stops at the screen-share check.
        Assert.Equal("screen_share_required", reply.Str("code"));
    }

    [Fact]
    public async Task DesktopGuardSync_GrantsTheLeaseOnlyDuringConfirmedProctoring()
    {
        var ipc = new RecordingIpcServer();
        using var policy = new PolicyEngine([], Logger.None);
        using var handlers = new DesktopGuardIpcHandlers(ipc, _sessions, policy, _consentState,
            new InProcessEventBus(Logger.None), new NativeProctoringControlEventScopes(_sessions), Logger.None);
        await handlers.StartAsync(default);
        // The session is opened after the handlers start; the lease is decided at sync time.
        OpenConfirmedSession("active");
        // This sync names no session, uses generation 0 and reports nothing applied.
        var sync = new { sessionId = (string?)null, generation = 0, applied = false };

        // A confirmed active session alone grants no lease while the policy is Idle.
        Assert.False((await ipc.CallAsync("desktop.guard.sync", sync)).Get("enabled").GetBoolean());

        Assert.True(policy.SetMode(PolicyMode.Proctoring, "exam"));
        var lease = await ipc.CallAsync("desktop.guard.sync", sync);
        Assert.True(lease.Get("enabled").GetBoolean());
        Assert.Equal("s1", lease.Str("sessionId"));
        // The lease carries the session's current generation.
        Assert.Equal(_sessions.GetSnapshot().Generation, lease.Get("generation").GetInt64());
        await handlers.StopAsync(default);
    }

    [Fact]
    public async Task DesktopGuardSync_BlockedAltTab_ReachesTheEventBusWithItsSessionScope()
    {
        var ipc = new RecordingIpcServer();
        var bus = new InProcessEventBus(Logger.None);
        var scopes = new NativeProctoringControlEventScopes(_sessions);
        NativeProctoringControlEventScope? scope = null;
        using var subscription = bus.Subscribe((e, _) =>
        {
            // Only keyBlocked events are read; other bus traffic is ignored.
            if (e.Method == "input.keyBlocked") scope = scopes.Read(e);
            return Task.CompletedTask;
        });
        using var policy = new PolicyEngine([], Logger.None);
        using var handlers = new DesktopGuardIpcHandlers(ipc, _sessions, policy, _consentState, bus, scopes, Logger.None);
        await handlers.StartAsync(default);
        OpenConfirmedSession("active");
        Assert.True(policy.SetMode(PolicyMode.Proctoring, "exam"));

        // Virtual key 0x09 is Tab; with Alt held, this is Alt+Tab.
        var altTab = new { virtualKey = 0x09, shiftDown = false, ctrlDown = false, altDown = true, winDown = false, observedAt = DateTimeOffset.UtcNow };
        // The sync echoes the leased session and generation and reports the key as blocked.
        await ipc.CallAsync("desktop.guard.sync",
            new { sessionId = "s1", generation = _sessions.GetSnapshot().Generation, applied = true, blocked = new[] { altTab } });

        // The scope read back from the bus event names s1 and the current generation.
        Assert.Equal(("s1", _sessions.GetSnapshot().Generation), (scope?.Session.SessionId, scope?.SessionGeneration));
        await handlers.StopAsync(default);
    }

    /// <summary>Photo transport that accepts every upload.</summary>
    private sealed class AcceptingPhotoUploader : ICheckinPhotoUploader
    {
        public Task<CheckinPhotoUploadResult> UploadAsync(string sessionId, string clientId, string pureBase64, CancellationToken ct)
            => Task.FromResult(new CheckinPhotoUploadResult(true, "uploaded"));
    }
}
