namespace AlvaTo.Student.UI.Install;

/// <summary>
/// One SERVICE_TRIGGER: trigger type, action (1 start, 2 stop), subtype GUID and its data items.
/// </summary>
public sealed record MachineServiceTriggerState(
    uint TriggerType,
    uint Action,
    Guid SubType,
    IReadOnlyList<MachineServiceTriggerDataItemState> DataItems);
