namespace AlvaTo.Student.UI.Install;

/// <summary>
/// A service registry tree in capture order, the service key itself first.
/// </summary>
public sealed record MachineRegistryTreeState(IReadOnlyList<MachineRegistryKeyState> Keys);
