namespace AlvaTo.Service.Ipc;

/// <summary>State of a head-neutral measurement; everything but InProgress is final.</summary>
public enum HeadNeutralOutcome
{
    InProgress,
    TargetReached,
    Timeout,
    Aborted,
}
