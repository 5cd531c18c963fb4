namespace AlvaTo.Student.UI.Install;

/// <summary>
/// The service control manager settings beyond the basic configuration that deleting a service
/// erases. PreferredNode is null when no NUMA node is preferred.
/// </summary>
public sealed record MachineServiceScmConfigurationState(
    string? LoadOrderGroup,
    uint TagId,
    string? Description,
    uint ServiceSidType,
    IReadOnlyList<string> RequiredPrivileges,
    uint PreshutdownTimeoutMilliseconds,
    IReadOnlyList<MachineServiceTriggerState> Triggers,
    ushort? PreferredNode,
    uint LaunchProtected);
