using AlvaTo.BehaviorAnalysis;
using AlvaTo.Common.Bridge;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.BehaviorEngine;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier2;
using Serilog.Core;

namespace AlvaTo.Service.Tests.Behavior;

public sealed class BehaviorStateMachineHostedServiceTests
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 5, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task Raw_presence_events_become_transition_events_on_the_event_bus()
    {
        var clock = new ManualClock(T0);
        using var sensors = new InProcessSensorBus();
        var events = new InProcessEventBus(Logger.None);
        var published = new List<RpcEnvelope>();
        using var _ = events.Subscribe((envelope, _) => { published.Add(envelope); return Task.CompletedTask; });
        // BehaviorScopes.Active opens an active session; the service is built on scopes that
        // already see it.
        using var scopes = BehaviorScopes.Active(clock, new Consent(true, true, false, true));
        // startTimer: false leaves every tick to TickAsync, so the state machine only advances
        // when the test moves the clock and ticks.
        await using var service = new BehaviorStateMachineHostedService(
            sensors, events, new BehaviorStateMachine(), Logger.None, scopes, clock, startTimer: false);
        await service.StartAsync(CancellationToken.None);

        // No face in frame, then the face is missing for longer than LeaveFrameAfter.
        sensors.Publish(new PresenceCheckEvent(T0, 0));
        clock.Now = T0.AddMilliseconds(200);
        await service.TickAsync();
        clock.Now = T0.AddSeconds(3.2);
        sensors.Publish(new PresenceCheckEvent(clock.Now, 0));
        await service.TickAsync();

        var transitions = published
            .Where(e => e.Method == BehaviorStateMachineHostedService.EventMethod)
            .Select(e =>
            {
                // Every event published under EventMethod must parse as a transition; an
                // unreadable payload fails the test instead of being skipped.
                Assert.True(BehaviorTransitionPayloadPolicy.TryReadTransition(e.Params, out var transition));
                return transition;
            })
            .ToList();
        // The first tick at 200 ms gives None to FaceAway; the tick at 3.2 s gives FaceAway to
        // LeaveFrame.
        Assert.Equal(
            new[] { (BehaviorState.None, BehaviorState.FaceAway), (BehaviorState.FaceAway, BehaviorState.LeaveFrame) },
            transitions.Select(t => (t.From, t.To)));
        Assert.Equal(0, transitions[1].Snapshot.FaceCount);
        // Two TickAsync calls give two snapshot events.
        Assert.Equal(2, published.Count(e => e.Method == BehaviorStateMachineHostedService.SnapshotEventMethod));
    }
}
