namespace AlvaTo.Student.UI.Install;

/// <summary>
/// One SERVICE_TRIGGER_SPECIFIC_DATA_ITEM: the Win32 data type (1 to 5) and its raw bytes.
/// </summary>
public sealed record MachineServiceTriggerDataItemState(uint DataType, byte[] Data);
