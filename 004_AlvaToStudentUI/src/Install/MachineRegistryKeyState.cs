namespace AlvaTo.Student.UI.Install;

/// <summary>
/// One key of a captured service registry tree. RelativePath is empty for the service key itself
/// and uses backslashes below it, for example "Parameters\Sub".
/// </summary>
public sealed record MachineRegistryKeyState(
    string RelativePath,
    IReadOnlyList<MachineRegistryValueState> Values,
    string SecurityDescriptorSddl);
