namespace AlvaTo.BehaviorAnalysis;

/// <summary>
/// Sensor modalities a behaviour snapshot can hold; a rule or a state names the ones it needs.
/// </summary>
[Flags]
public enum BehaviorModality
{
    None = 0,
    Gaze = 1 << 0,
    HeadPose = 1 << 1,
    /// <summary>Face presence in the camera frame.</summary>
    Presence = 1 << 2,
    /// <summary>Hand position relative to the writing zone.</summary>
    Hand = 1 << 3,
    /// <summary>Microphone voice activity.</summary>
    Voice = 1 << 4,
    /// <summary>Foreground window focus from the OS.</summary>
    Foreground = 1 << 5,
    /// <summary>Objects held or visible (phone, watch, earbud, paper).</summary>
    Objects = 1 << 6,
    Keyboard = 1 << 7,
    Hotkey = 1 << 8,
    /// <summary>How much of the face is visible or covered.</summary>
    FaceAppearance = 1 << 9,
    All = Gaze | HeadPose | Presence | Hand | Voice | Foreground | Objects | Keyboard | Hotkey | FaceAppearance,
}
