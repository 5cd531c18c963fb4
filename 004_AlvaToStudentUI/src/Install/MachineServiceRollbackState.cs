namespace AlvaTo.Student.UI.Install;

/// <summary>
/// The install rollback journal: the services and machine environment variables as they were
/// before the installer changed them.
/// </summary>
public sealed record MachineServiceRollbackState(
    int SchemaVersion,
    IReadOnlyList<MachineServiceRollbackEntry> Services,
    IReadOnlyList<MachineEnvironmentVariableState> EnvironmentVariables,
    MachineVelopackInstallRollbackState VelopackInstallState);
