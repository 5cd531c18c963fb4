namespace AlvaTo.BehaviorAnalysis.Tests;

public sealed class BehaviorStateMachineTests
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 5, 9, 0, 0, TimeSpan.Zero);

    /// <summary>A snapshot without evidence: every modality counts as observed, the app has focus.</summary>
    private static BehaviorSnapshot Faces(double seconds, int faceCount)
        => new(T0.AddSeconds(seconds), 0, 0, 0, faceCount, faceCount > 0, false, false, true, false, false, 0);

    [Fact]
    public void Face_missing_then_sustained_then_back_moves_through_FaceAway_LeaveFrame_Returned()
    {
        var fsm = new BehaviorStateMachine();
        var seen = new List<BehaviorStateTransition>();
        using var _ = fsm.Transitions.Subscribe(seen.Add);

        fsm.Tick(Faces(0, 1));
        fsm.Tick(Faces(1, 0));
        fsm.Tick(Faces(2, 0));
        // At 2 s, with the face gone, the state is still FaceAway. By 4 s, three seconds without a
        // face, it has become LeaveFrame.
        fsm.Tick(Faces(4, 0));
        fsm.Tick(Faces(4.2, 1));

        Assert.Equal(
            new[] { (BehaviorState.None, BehaviorState.FaceAway), (BehaviorState.FaceAway, BehaviorState.LeaveFrame), (BehaviorState.LeaveFrame, BehaviorState.Returned) },
            seen.Select(t => (t.From, t.To)));
        // The transition takes its time from the snapshot that caused it, 4 s here.
        Assert.Equal(T0.AddSeconds(4), seen[1].Timestamp);
        Assert.Equal(BehaviorState.Returned, fsm.Current);
    }
}
