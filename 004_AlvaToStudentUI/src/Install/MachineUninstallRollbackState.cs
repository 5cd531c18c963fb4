/*
 * Immutable record grouping captured service, environment variable, firewall rule and hosts file
 * states with a schema version, phase and transaction id.
 */
using System;
using System.Collections.Generic;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// When omitted, Phase is Prepared and TransactionId is Guid.Empty.
/// </summary>
public sealed record MachineUninstallRollbackState(
    int SchemaVersion,
    IReadOnlyList<MachineUninstallServiceState> Services,
    IReadOnlyList<MachineEnvironmentVariableState> EnvironmentVariables,
    IReadOnlyList<MachineFirewallRuleState> FirewallRules,
    MachineHostsFileState HostsFile,
    MachineUninstallRollbackPhase Phase = MachineUninstallRollbackPhase.Prepared,
    Guid TransactionId = default);
