namespace AlvaTo.BehaviorAnalysis;

/// <summary>
/// Quantised behaviour states the <see cref="BehaviorStateMachine"/> moves between; rule state
/// sequences name them by these identifiers.
/// </summary>
public enum BehaviorState
{
    /// <summary>No notable state, or nothing observed yet (after a reset).</summary>
    None = 0,
    /// <summary>Hand in the writing zone.</summary>
    WritingNormal,
    /// <summary>Gaze raised above the screen.</summary>
    ThinkingUp,
    /// <summary>Gaze lowered below the screen without a writing hand.</summary>
    ThinkingDown,
    /// <summary>Face back in frame right after the student had left it.</summary>
    Returned,
    /// <summary>Gaze turned sideways.</summary>
    LookingAround,
    /// <summary>Gaze turned sideways for a sustained time.</summary>
    LookingNeighbor,
    /// <summary>No face detected.</summary>
    FaceAway,
    /// <summary>Face covered.</summary>
    FaceHidden,
    /// <summary>Face partly covered.</summary>
    FacePartial,
    /// <summary>More than one face in frame.</summary>
    MultiFace,
    ObjectHeldPhone,
    ObjectHeldWatch,
    ObjectHeldEarbud,
    ObjectHeldPaper,
    /// <summary>No face detected for a sustained time.</summary>
    LeaveFrame,
    /// <summary>Recently out of frame.</summary>
    LeaveFrameRecent,
    /// <summary>A burst of keystrokes within one tick.</summary>
    TypingBurst,
    /// <summary>The app lost the OS foreground focus.</summary>
    FocusLostOs,
    /// <summary>Voice activity without a writing hand.</summary>
    Mumbling,
    /// <summary>A suspicious hotkey chord was observed.</summary>
    SuspiciousHotkey,
}
