namespace AlvaTo.Student.UI.Install;

/// <summary>
/// One registry value as raw bytes: Kind is the Win32 REG_* type, so the value is written back
/// with the same type and bytes it was read with.
/// </summary>
public sealed record MachineRegistryValueState(string Name, uint Kind, byte[] Data);
