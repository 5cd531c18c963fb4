using System.Text.Json;
using AlvaTo.Common.Bridge;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Tests.Core;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier2;

namespace AlvaTo.Service.Tests.Backend;

/// <summary>
/// The vision exchange's rules: the latest frame is issued once, only the last ticket completes,
/// and only within its scope, while fresh and with valid metrics.
/// </summary>
public sealed class ProctoringVisionExchangeTests
{
    /// <summary>
    /// The first value gives the face count of 1 that the presence sample reports.
    /// </summary>
    private static readonly ProctoringVisionMetrics OneFace = new(1, 0.1, 0.2, 0, 0.2, 0.1, 12);
    private readonly ProctoringRig _rig = new();
    /// <summary>
    /// A manual clock, so frames go stale only when a test advances it.
    /// </summary>
    private readonly ManualClock _clock = new(DateTimeOffset.UtcNow);
    private readonly ProctoringVisionExchange _exchange;
    private readonly List<RawEvent> _samples = [];

    public ProctoringVisionExchangeTests()
    {
        var bus = new InProcessSensorBus();
        // xUnit builds a new instance per test, so each test gets its own rig, clock, bus and
        // sample list.
        bus.Events.Subscribe(_samples.Add);
        _exchange = new ProctoringVisionExchange(_rig.Scopes, _rig.Consent, bus, _clock);
    }

    [Fact]
    public void LatestFrame_IsIssuedOnce_AndItsValidCompletionIsObservedOnce()
    {
        var observed = new List<ProctoringVisionObservation>();
        _exchange.Observed += (_, observation) => observed.Add(observation);
        Offer(TimeSpan.FromSeconds(1));

        var frame = _exchange.Pull().Frame!;

        // The same frame is not handed out twice. The repeat pull reports active with no frame and
        // counts IssuesAlreadyIssued.
        Assert.Equal(new ProctoringAnalysisReply(true, null), _exchange.Pull());
        Assert.True(_exchange.Complete(frame.Ticket, OneFace));
        // The ticket is used up by the first completion, so the second is counted as unmatched.
        Assert.False(_exchange.Complete(frame.Ticket, OneFace));
        var observation = Assert.Single(observed);
        Assert.Equal((_clock.Now, "S1"), (observation.Timestamp, observation.Scope.Session.SessionId));
        // A valid completion publishes a presence sample, then a head pose sample, in that order.
        Assert.Collection(_samples,
            sample => Assert.Equal(1, Assert.IsType<PresenceCheckEvent>(sample).FaceCount),
            sample => Assert.IsType<HeadPoseRawEvent>(sample));
        var diagnostics = _exchange.GetDiagnostics();
        Assert.Equal((1L, 1L, 1L, 1L), (diagnostics.FramesIssued, diagnostics.IssuesAlreadyIssued,
            diagnostics.CompletionsValid, diagnostics.CompletionsUnmatched));
    }

    [Fact]
    public void StaleFramesAndUnmatchedOrStaleCompletions_AreCountedNotApplied()
    {
        Offer(TimeSpan.FromSeconds(1));
        var frame = _exchange.Pull().Frame!;
        // The second offer replaces the first. Advancing the clock 1 s then makes it stale, so
        // Pull returns no frame.
        Offer(TimeSpan.FromSeconds(2));
        _clock.Now += TimeSpan.FromSeconds(1);

        Assert.Null(_exchange.Pull().Frame);
        Assert.False(_exchange.Complete("another-ticket", OneFace));
        // The earlier ticket is refused as stale and nothing is published.
        Assert.False(_exchange.Complete(frame.Ticket, OneFace));
        var diagnostics = _exchange.GetDiagnostics();
        Assert.Equal((1L, 1L, 1L, 0L), (diagnostics.IssuesStale, diagnostics.CompletionsUnmatched,
            diagnostics.CompletionsStale, diagnostics.CompletionsValid));
        Assert.Empty(_samples);
    }

    [Fact]
    public void ScopeChange_RefusesTheEarlierScopesFrameTicketAndCamera_AndConsentWithdrawalEndsIt()
    {
        // Captured before the settings change, so it stands for the earlier scope.
        var earlier = _rig.Scopes.Capture()!;
        Offer(TimeSpan.FromSeconds(1));
        var frame = _exchange.Pull().Frame!;
        Offer(TimeSpan.FromSeconds(2));
        // Changing any setting yields a new scope. The ticket, frame and camera data of the
        // earlier scope are then refused.
        _rig.Settings.Apply(JsonDocument.Parse("""{"bodyPoseEnabled":false}""").RootElement);

        Assert.False(_exchange.Complete(frame.Ticket, OneFace));
        _exchange.Offer(Frame(TimeSpan.FromSeconds(3)), earlier);
        // An offer under the earlier scope is rejected. The exchange stays active but has no
        // frame.
        Assert.Equal(new ProctoringAnalysisReply(true, null), _exchange.Pull());
        // Withdrawing camera analysis makes the exchange inactive.
        _rig.Consent.Update(new Consent(CameraAnalysis: false, MicAnalysis: true, SensorRawUpload: false, BehaviorReporting: true));
        Assert.Equal(new ProctoringAnalysisReply(false, null), _exchange.Pull());
        var diagnostics = _exchange.GetDiagnostics();
        Assert.Equal((1L, 1L, 1L, 1L), (diagnostics.CompletionsInactiveOrScopeRejected, diagnostics.OffersScopeRejected,
            diagnostics.IssuesScopeRejected, diagnostics.IssuesInactive));
        Assert.False(diagnostics.Active);
    }

    [Fact]
    public void InvalidMetrics_AreCountedNotObserved()
    {
        var observed = 0;
        _exchange.Observed += (_, _) => observed++;
        Offer(TimeSpan.FromSeconds(1));
        var frame = _exchange.Pull().Frame!;

        // A zero first value with a head yaw set is counted invalid: false, no observation, no
        // samples.
        Assert.False(_exchange.Complete(frame.Ticket, new ProctoringVisionMetrics(0, HeadYaw: 0.1)));
        Assert.Equal((0, 1L), (observed, _exchange.GetDiagnostics().CompletionsInvalid));
        Assert.Empty(_samples);
    }

    private void Offer(TimeSpan cameraTime) => _exchange.Offer(Frame(cameraTime), _rig.Scopes.Capture()!);

    /// <summary>
    /// A 2x1 frame with 6 bytes, i.e. 3 bytes per pixel.
    /// </summary>
    private static CameraFrame Frame(TimeSpan cameraTime) => new(2, 1, new byte[6], cameraTime);
}
