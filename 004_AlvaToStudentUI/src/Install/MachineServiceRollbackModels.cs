/*
 * Immutable records describe how a machine service install is undone. A rollback plan gathers
 * service definitions, service names to remove, saved service configurations to restore,
 * environment variable states and an install state. Each saved configuration pairs a service name
 * with its settings, failure actions and optional raw registry values, and CreateInstallerDefault
 * builds one fixed configuration from a service name.
 */
namespace AlvaTo.Student.UI.Install;

public sealed record MachineServiceFailureActions(
    uint ResetPeriodSeconds,
    string? RebootMessage,
    string? Command,
    IReadOnlyList<MachineServiceFailureAction> Actions);

/// <summary>
/// Every field is nullable, so a value that is absent can be told apart from one that is present;
/// the failure actions are kept as raw bytes.
/// </summary>
public sealed record MachineServiceRollbackRegistryState(
    int? DelayedAutoStartValue,
    byte[]? FailureActionsValue,
    int? FailureActionsOnNonCrashFailuresValue);

public sealed record MachineServiceRollbackConfiguration(
    uint ServiceType,
    uint StartType,
    uint ErrorControl,
    bool DelayedAutoStart,
    string? StartName,
    string DisplayName,
    IReadOnlyList<string> Dependencies,
    MachineServiceFailureActions FailureActions,
    bool FailureActionsOnNonCrashFailures,
    MachineServiceRollbackRegistryState? RegistryState = null)
{
    /// <summary>
    /// The three leading numbers fill ServiceType, StartType and ErrorControl by position. The
    /// reset period of 86,400 seconds is one day. Each of the three Restart entries takes 5,000 as
    /// its second value.
    /// </summary>
    public static MachineServiceRollbackConfiguration CreateInstallerDefault(string serviceName) => new(
        16u,
        2u,
        1u,
        DelayedAutoStart: true,
        StartName: "LocalSystem",
        DisplayName: serviceName,
        Dependencies: [],
        FailureActions: new(
            ResetPeriodSeconds: 86_400,
            RebootMessage: null,
            Command: null,
            Actions:
            [
                new(MachineServiceFailureActionType.Restart, 5_000u),
                new(MachineServiceFailureActionType.Restart, 5_000u),
                new(MachineServiceFailureActionType.Restart, 5_000u)
            ]),
        FailureActionsOnNonCrashFailures: true);
}

public sealed record MachineServiceConfigurationRestore(
    string Name,
    MachineServiceRollbackConfiguration Configuration);

/// <summary>
/// The names of two lists give their intended order: definitions are kept in stop order and
/// restored configurations in start order.
/// </summary>
public sealed record MachineServiceRollbackPlan(
    IReadOnlyList<MachineServiceDefinition> DefinitionsInStopOrder,
    IReadOnlyList<string> ServiceNamesToRemove,
    IReadOnlyList<MachineServiceConfigurationRestore> ConfigurationsToRestoreInStartOrder,
    IReadOnlyList<MachineEnvironmentVariableState> EnvironmentVariables,
    MachineVelopackInstallRollbackState VelopackInstallState);
