using System.Text.Json;
using AlvaTo.Common.Checkin;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Ipc;
using AlvaTo.Service.Tests.Core;
using AlvaTo.Student.UI.Checkin;
using Serilog;

namespace AlvaTo.Student.UI.Tests;

public class CheckinTests
{
    /// <summary>
    /// consentConfirmed is the field each test varies to open or keep shut the check-in.
    /// </summary>
    private static JsonElement Status(bool consent) => JsonSerializer.SerializeToElement(new
    {
        sessionId = "s1", clientId = "c1", state = "active", consentConfirmed = consent
    });

    [Fact]
    public void Controller_opens_the_checkin_once_consent_is_confirmed_and_closes_it_when_the_session_ends()
    {
        // Every request on the pipe gets an active session with consent confirmed.
        var pipe = new FakePipe { Reply = (_, _) => Status(consent: true) };
        var windows = new List<FakeCheckinWindow>();
        var cleared = 0;
        using var controller = new CheckinController(pipe, () => { var w = new FakeCheckinWindow(); windows.Add(w); return w; },
            new InlineDispatcher(), new LoggerConfiguration().CreateLogger(), clearSavedProgress: () => cleared++);
        controller.Start();

        pipe.Emit(CheckinController.EventMethod, new { sessionId = "s1", state = "active" });
        var window = Assert.Single(windows);
        Assert.True(window.Shown);
        Assert.Equal(("s1", "c1"), (window.SessionId, window.ClientId));

        // Ending the session closes the window and clears saved progress exactly once.
        pipe.Emit(CheckinController.EventMethod, new { sessionId = "s1", state = "ended" });
        Assert.True(window.ClosedByController);
        Assert.Equal(1, cleared);
    }

    [Fact]
    public void Completion_the_controller_reports_is_accepted_by_the_service_check()
    {
        var log = new LoggerConfiguration().CreateLogger();
        var ipc = new RecordingIpcServer();
        // The service check is passed a predicate that always returns true, so only the shape of
        // the completion is tested.
        new ProctoringClientEventIpcHandlers(ipc, new InProcessEventBus(log), log, _ => true).StartAsync(default).GetAwaiter().GetResult();
        var pipe = new FakePipe
        {
            Reply = (method, parameters) => method == ProctoringIpcMethods.CheckinCompleted
                ? ipc.CallAsync(method, parameters).GetAwaiter().GetResult().Params
                : Status(consent: true),
        };
        var window = new FakeCheckinWindow { SubmissionResult = new CheckinSubmissionResult(true, "accepted", true, "accepted", []) };
        var readiness = new List<bool>();
        using var controller = new CheckinController(pipe, () => window, new InlineDispatcher(), log,
            onReadinessChanged: (_, ready) => readiness.Add(ready));
        controller.Start();
        pipe.Emit(CheckinController.EventMethod, new { sessionId = "s1", state = "waiting" });

        window.Complete();

        // Only the last readiness value matters; earlier ones may be false.
        Assert.True(readiness[^1]);
    }

    [Fact]
    public void Controller_keeps_the_checkin_closed_without_consent()
    {
        var pipe = new FakePipe { Reply = (_, _) => Status(consent: false) };
        var opened = 0;
        using var controller = new CheckinController(pipe, () => { opened++; return new FakeCheckinWindow(); },
            new InlineDispatcher(), new LoggerConfiguration().CreateLogger());
        controller.Start();

        pipe.Emit(CheckinController.EventMethod, new { sessionId = "s1", state = "waiting" });

        // Without consent the window factory is never called.
        Assert.Equal(0, opened);
    }

    [Fact]
    public void Journey_accepts_consent_only_for_the_observed_session_and_keeps_a_completed_waiting_window()
    {
        var journey = new CheckinJourneyState();
        journey.Observe("s1", "waiting");
        // Consent for a session other than the observed one is refused.
        Assert.False(journey.Confirm("other", "c1"));
        Assert.True(journey.Confirm("s1", "c1"));
        Assert.True(journey.Complete("s1", "c1"));
        // A completed check-in keeps the window open while the session waits; once it is active
        // the window is no longer wanted.
        Assert.True(journey.ShouldOpen);
        journey.Observe("s1", "active");
        Assert.False(journey.ShouldOpen);
    }

    [Fact]
    public void Step_flow_runs_display_to_meditation_then_completes()
    {
        var order = CheckinFlowPolicy.BuildOrder(includeSeat: false);
        Assert.Equal(CheckinStep.Display, CheckinFlowPolicy.FirstOf(order));
        Assert.Equal(CheckinStep.Greeting, CheckinFlowPolicy.NextIn(order, CheckinStep.Display));
        Assert.Equal(CheckinStep.Completed, CheckinFlowPolicy.NextIn(order, CheckinStep.Meditation));
        // Going back from the first step stays on it.
        Assert.Equal(CheckinStep.Display, CheckinFlowPolicy.PreviousIn(order, CheckinStep.Display));
        // Without the seat step Display is step 1 of 9.
        Assert.Equal((1, 9), CheckinFlowPolicy.ProgressIn(order, CheckinStep.Display));
    }

    /// <summary>
    /// One monitor passes; two ask first and are blocked after a retry; zero, an unknown layout,
    /// falls back and may go on.
    /// </summary>
    [Theory]
    [InlineData(1, false, DisplayCheckOutcome.Ok, true)]
    [InlineData(2, false, DisplayCheckOutcome.Requesting, false)]
    [InlineData(2, true, DisplayCheckOutcome.Blocked, false)]
    [InlineData(0, false, DisplayCheckOutcome.Fallback, true)]
    public void Display_gate_lets_one_monitor_or_an_unknown_layout_through(int monitors, bool retried, DisplayCheckOutcome expected, bool canAdvance)
    {
        var outcome = DisplayCheckPolicy.Evaluate(monitors, retried);
        Assert.Equal(expected, outcome);
        Assert.Equal(canAdvance, DisplayCheckPolicy.CanAdvance(outcome));
    }

    [Fact]
    public void Gate_opens_only_with_consent_and_resume_route_goes_back_through_the_camera()
    {
        // With the second flag false the gate stays shut even after an hour; with both true it
        // opens at once.
        Assert.False(CheckinGatePolicy.ShouldOpen(true, false, TimeSpan.FromHours(1)));
        Assert.True(CheckinGatePolicy.ShouldOpen(true, true, TimeSpan.Zero));

        var progress = new CheckinProgressSnapshot("s1", "c1", "d1", "independent-checkin-v1", "voice",
            false, false, DateTimeOffset.UnixEpoch, []);
        // Resumed at voice without an accepted photo, the route passes the camera wait twice
        // before voice; with an accepted photo, once.
        Assert.Equal(new CheckinResumeRoute(CheckinStep.CameraWait, CheckinStep.CameraWait, CheckinStep.Voice),
            CheckinRestorePolicy.GetResumeRoute(progress, photoAccepted: false));
        Assert.Equal(new CheckinResumeRoute(CheckinStep.CameraWait, CheckinStep.Voice, null),
            CheckinRestorePolicy.GetResumeRoute(progress, photoAccepted: true));
    }
}
