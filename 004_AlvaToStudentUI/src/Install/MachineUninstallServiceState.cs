/*
 * Groups one service's uninstall state; every part except the rollback entry may be null.
 */
namespace AlvaTo.Student.UI.Install;

public sealed record MachineUninstallServiceState(
    MachineServiceRollbackEntry Service,
    string? SecurityDescriptorSddl,
    MachineRegistryTreeState? Registry,
    MachineServiceScmConfigurationState? ScmConfiguration = null);
