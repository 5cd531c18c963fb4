namespace AlvaTo.Service.Ipc;

/// <summary>What the student should be told while a head-neutral measurement runs.</summary>
public enum HeadNeutralGuidance
{
    /// <summary>No recent head pose: the face is not visible.</summary>
    FaceMissing,
    /// <summary>The head is turned too far from the screen for a neutral sample.</summary>
    Turned,
    /// <summary>Frontal poses are arriving and being counted.</summary>
    Collecting,
}
