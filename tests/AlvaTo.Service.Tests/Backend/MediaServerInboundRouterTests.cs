using AlvaTo.Common.Bridge;
using AlvaTo.Common.Ipc;
using AlvaTo.Common.Media;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Media;
using AlvaTo.Service.Policy;

namespace AlvaTo.Service.Tests.Backend;

public sealed class MediaServerInboundRouterTests
{
    /// <summary>
    /// The router is not kept in a variable. The tests rely on it staying reachable through the
    /// handlers it subscribes on the channel.
    /// </summary>
    private static async Task<(FakeMediaSocket Socket, MediaServerChannel Channel, PolicyEngine Policy, ProctoringSessionContext Sessions, RecordingIpcServer Ipc)> RouterAsync(StreamQualityController? streamQuality = null)
    {
        var socket = new FakeMediaSocket();
        var channel = await BackendTestData.ConnectedChannelAsync(await BackendTestData.TokensAsync(), socket);
        var policy = new PolicyEngine([], Serilog.Core.Logger.None);
        var sessions = new ProctoringSessionContext();
        var ipc = new RecordingIpcServer();
        _ = new MediaServerInboundRouter(channel, ipc, policy, sessions, Serilog.Core.Logger.None, streamQuality: streamQuality);
        return (socket, channel, policy, sessions, ipc);
    }

    [Fact]
    public async Task ClassroomFocusStarted_FromSocket_SetsFocusTimeMode()
    {
        var (socket, channel, policy, _, _) = await RouterAsync();
        // Disposes the channel when the test ends.
        await using var _c = channel;

        await socket.RaiseAsync("classroom:focus-started", """{"teacherId":"t1"}""");

        Assert.Equal(PolicyMode.FocusTime, policy.Mode);
    }

    [Fact]
    public async Task ProctoringStart_FromSocket_RecordsSessionAndEntersProctoring()
    {
        var (socket, channel, policy, sessions, ipc) = await RouterAsync();
        await using var _c = channel;

        await socket.RaiseAsync("proctoring:start", """{"sessionId":"S1","clientId":"c1","groupId":"g1"}""");

        // proctoring:start carries no state, and the session is recorded as "active".
        Assert.Equal(("S1", "c1", "active"), (sessions.Current?.SessionId, sessions.Current?.ClientId, sessions.Current?.State));
        Assert.Equal(PolicyMode.Proctoring, policy.Mode);
        Assert.Contains(ipc.Broadcasts, e => e.Method == "proctoring.session-state.changed");
    }

    [Fact]
    public async Task ClassroomConsentUpdated_FromSocket_BroadcastsTheConsentFlagsItSet()
    {
        var (socket, channel, _, _, ipc) = await RouterAsync();
        await using var _c = channel;

        // The payload sets three flags and omits mic analysis and sensor raw upload.
        await socket.RaiseAsync("classroom:consent-updated", """{"cameraAnalysis":true,"behaviorReporting":true,"cameraStream":true}""");

        // Read as the student app reads it.
        var consent = Assert.Single(ipc.Broadcasts, e => e.Method == "consent.updated").UnpackParams<Consent>(RpcEnvelopeExtensions.CamelCaseOptions);
        // The omitted flags come back false. The broadcast must survive the camel-case round trip
        // the student app uses.
        Assert.Equal(new Consent(CameraAnalysis: true, false, false, BehaviorReporting: true, CameraStream: true), consent);
    }

    [Fact]
    public async Task ProctoringStart_AppliesTheSessionProgramListBeforeEnteringProctoring()
    {
        var socket = new FakeMediaSocket();
        var tokens = await BackendTestData.TokensAsync();
        await using var channel = await BackendTestData.ConnectedChannelAsync(tokens, socket);
        using var policy = new PolicyEngine([], Serilog.Core.Logger.None);
        var sessions = new ProctoringSessionContext();
        // The session program list marks notepad.exe as blocked.
        var rest = new FakeRestApiClient { SessionPrograms = [new() { ProgramId = "p1", IsBlocked = true, Windows = "notepad.exe" }] };
        using var programs = new ProctoringProgramPolicySynchronizer(rest, tokens, sessions, policy, Serilog.Core.Logger.None);
        _ = new MediaServerInboundRouter(channel, new RecordingIpcServer(), policy, sessions, Serilog.Core.Logger.None, programs: programs);
        ProctoringProcessPolicy? atEntry = null;
        // Captures the process policy at the moment the mode switches to Proctoring. A list
        // applied only after entry would leave atEntry without the block.
        policy.Changed += (_, e) => { if (e.NewMode == PolicyMode.Proctoring && e.RuleId == "mode") atEntry = policy.ProctoringProcessPolicy; };

        await socket.RaiseAsync("proctoring:start", """{"sessionId":"S1","clientId":"c1"}""");

        // If the entry event never fired, atEntry stays null and this comparison fails.
        Assert.Equal(AlvaTo.Service.Guards.KillOutcome.Terminate, atEntry?.Decide("notepad.exe"));
    }

    [Fact]
    public async Task ProctoringEnd_ForAnotherSession_IsIgnoredAsStale()
    {
        var (socket, channel, policy, sessions, _) = await RouterAsync();
        await using var _c = channel;
        await socket.RaiseAsync("proctoring:start", """{"sessionId":"S1","clientId":"c1"}""");

        // S2 is not the current session, so its end leaves Proctoring in place.
        await socket.RaiseAsync("proctoring:end", """{"sessionId":"S2"}""");
        Assert.Equal(PolicyMode.Proctoring, policy.Mode);

        await socket.RaiseAsync("proctoring:end", """{"sessionId":"S1"}""");
        Assert.Equal(PolicyMode.Idle, policy.Mode);
        // The session is kept with state "ended" rather than removed.
        Assert.Equal("ended", sessions.Current?.State);
    }

    [Fact]
    public async Task ProctoringWarning_AfterItsSessionEnded_IsDroppedAsStale()
    {
        var (socket, channel, _, _, ipc) = await RouterAsync();
        await using var _c = channel;
        const string warning = """{"sessionId":"S1","clientId":"c1","message":"Eyes on your own screen"}""";
        await socket.RaiseAsync("proctoring:start", """{"sessionId":"S1","clientId":"c1"}""");
        await socket.RaiseAsync("proctoring:warning", warning);

        // force-end closes S1 as well, so the repeated warning is dropped and exactly one is
        // broadcast.
        await socket.RaiseAsync("proctoring:force-end", """{"sessionId":"S1"}""");
        await socket.RaiseAsync("proctoring:warning", warning);

        Assert.Single(ipc.Broadcasts, e => e.Method == "proctoring.warning.received");
    }

    [Fact]
    public async Task FocusTimeQualityChanged_HighBoostsTheStreamAndAnotherQualityReleasesIt()
    {
        var quality = new StreamQualityController(Serilog.Core.Logger.None);
        var (socket, channel, _, _, _) = await RouterAsync(quality);
        await using var _c = channel;

        // "high" raises the tier to Boost.
        await socket.RaiseAsync("focustime:quality-changed", """{"quality":"high"}""");
        Assert.Equal(StreamQualityTier.Boost, quality.CurrentTier);

        // "normal" brings the tier back to Normal.
        await socket.RaiseAsync("focustime:quality-changed", """{"quality":"normal"}""");
        Assert.Equal(StreamQualityTier.Normal, quality.CurrentTier);
    }
}
