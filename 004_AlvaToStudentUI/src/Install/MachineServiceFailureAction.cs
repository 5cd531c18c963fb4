namespace AlvaTo.Student.UI.Install;

/// <summary>
/// One SC_ACTION: what the service manager does after a failure and how long it waits first.
/// </summary>
public sealed record MachineServiceFailureAction(
    MachineServiceFailureActionType Type,
    uint DelayMilliseconds);
