using System.Reactive.Subjects;

namespace AlvaTo.BehaviorAnalysis;

/// <summary>
/// Turns the per-tick <see cref="BehaviorSnapshot"/> stream into one <see cref="BehaviorState"/>
/// and reports every change on <see cref="Transitions"/>. Only modalities the snapshot reports as
/// available are read, so a stale sensor never drives a state.
/// </summary>
public sealed class BehaviorStateMachine
{
    /// <summary>Face missing for this long turns FaceAway into LeaveFrame.</summary>
    public static readonly TimeSpan LeaveFrameAfter = TimeSpan.FromSeconds(3);

    /// <summary>Sideways gaze held for this long turns LookingAround into LookingNeighbor.</summary>
    public static readonly TimeSpan LookingNeighborAfter = TimeSpan.FromSeconds(2);

    /// <summary>Absolute gaze yaw, in degrees, from which the gaze counts as sideways.</summary>
    public const double LookingAroundYawDeg = 25;

    /// <summary>Gaze pitch, in degrees (positive downward), from which the gaze counts as lowered.</summary>
    public const double ThinkingDownPitchDeg = 15;

    /// <summary>Gaze pitch, in degrees (positive downward), up to which the gaze counts as raised.</summary>
    public const double ThinkingUpPitchDeg = -15;

    /// <summary>Keystrokes within one 200 ms window that make a typing burst.</summary>
    public const int TypingBurstKeystrokes = 3;

    private readonly Subject<BehaviorStateTransition> _transitions = new();
    private readonly object _gate = new();
    private BehaviorState _current = BehaviorState.None;
    private DateTimeOffset? _faceMissingSince;
    private DateTimeOffset? _sidewaysSince;

    /// <summary>The state after the last tick; <see cref="BehaviorState.None"/> after a reset.</summary>
    public BehaviorState Current
    {
        get { lock (_gate) return _current; }
    }

    /// <summary>Every state change, raised on the thread that calls <see cref="Tick"/>.</summary>
    public IObservable<BehaviorStateTransition> Transitions => _transitions;

    /// <summary>
    /// Classifies one snapshot. When the state changes, a transition stamped with the snapshot's
    /// time is raised after the state is stored.
    /// </summary>
    public void Tick(BehaviorSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        BehaviorStateTransition? transition = null;
        lock (_gate)
        {
            var next = Classify(snapshot);
            if (next != _current)
            {
                transition = new BehaviorStateTransition(_current, next, snapshot.Timestamp, snapshot);
                _current = next;
            }
        }

        // Raised outside the lock so a subscriber may read Current without deadlock.
        if (transition is not null) _transitions.OnNext(transition);
    }

    /// <summary>Returns to <see cref="BehaviorState.None"/> and forgets every timer, without raising a transition.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _current = BehaviorState.None;
            _faceMissingSince = null;
            _sidewaysSince = null;
        }
    }

    /// <summary>
    /// The first rule that holds wins: face presence, face cover, objects, hotkey, focus, gaze,
    /// typing, voice, then the writing hand.
    /// </summary>
    private BehaviorState Classify(BehaviorSnapshot s)
    {
        var now = s.Timestamp;
        var faceMissing = s.Has(BehaviorModality.Presence) && (s.FaceCount == 0 || !s.InFrame);
        if (faceMissing)
        {
            _sidewaysSince = null;
            _faceMissingSince ??= now;
            return now - _faceMissingSince.Value >= LeaveFrameAfter ? BehaviorState.LeaveFrame : BehaviorState.FaceAway;
        }

        _faceMissingSince = null;
        // The first tick with a face after a sustained absence is the return itself.
        if (_current == BehaviorState.LeaveFrame && s.Has(BehaviorModality.Presence)) return BehaviorState.Returned;
        if (s.Has(BehaviorModality.Presence) && s.FaceCount > 1) return BehaviorState.MultiFace;
        if (s.Has(BehaviorModality.FaceAppearance) && s.FaceHidden) return BehaviorState.FaceHidden;
        if (s.Has(BehaviorModality.Objects))
        {
            if (s.ObjectPhoneVisible) return BehaviorState.ObjectHeldPhone;
            if (s.ObjectWatchVisible) return BehaviorState.ObjectHeldWatch;
            if (s.ObjectEarbudVisible) return BehaviorState.ObjectHeldEarbud;
            if (s.ObjectPaperVisible) return BehaviorState.ObjectHeldPaper;
        }

        if (s.Has(BehaviorModality.Hotkey) && s.SuspiciousHotkeyObserved) return BehaviorState.SuspiciousHotkey;
        if (s.Has(BehaviorModality.Foreground) && !s.OsFocusOnApp) return BehaviorState.FocusLostOs;
        if (s.Has(BehaviorModality.FaceAppearance) && s.FacePartial) return BehaviorState.FacePartial;

        var writing = s.Has(BehaviorModality.Hand) && s.HandInWritingZone;
        if (s.Has(BehaviorModality.Gaze))
        {
            if (Math.Abs(s.GazeYawDeg) >= LookingAroundYawDeg)
            {
                _sidewaysSince ??= now;
                return now - _sidewaysSince.Value >= LookingNeighborAfter ? BehaviorState.LookingNeighbor : BehaviorState.LookingAround;
            }

            _sidewaysSince = null;
            if (s.GazePitchDeg <= ThinkingUpPitchDeg) return BehaviorState.ThinkingUp;
            if (s.GazePitchDeg >= ThinkingDownPitchDeg && !writing) return BehaviorState.ThinkingDown;
        }
        else
        {
            _sidewaysSince = null;
        }

        if (s.Has(BehaviorModality.Keyboard) && s.KeystrokesInLast200ms >= TypingBurstKeystrokes) return BehaviorState.TypingBurst;
        if (s.Has(BehaviorModality.Voice) && s.VoiceActive && !writing) return BehaviorState.Mumbling;
        return writing ? BehaviorState.WritingNormal : BehaviorState.None;
    }
}
