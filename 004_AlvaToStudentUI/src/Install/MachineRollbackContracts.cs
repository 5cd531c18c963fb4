/*
 * Defines the seams for rolling back service installs and uninstalls. Each journal saves, loads
 * and deletes a rollback state and sits on a file store that reads with a byte cap and writes new
 * bytes. The uninstall store and journal can also overwrite an existing record. Runtimes capture
 * state before changes and restore it later: service configuration, machine environment variables,
 * firewall rules and the hosts file. Service removal and reconciliation each run within a time
 * budget.
 */
namespace AlvaTo.Student.UI.Install;

public enum MachineUninstallRollbackPhase
{
    /// <summary>No machine artifact removal has been requested yet.</summary>
    Prepared,

    /// <summary>A Windows artifact, file or registry mutation may have begun.</summary>
    Applying,
}

/// <summary>
/// Captures and restores the service settings that deletion can erase.
/// </summary>
internal interface IMachineServiceRollbackRuntime
{
    MachineServiceSnapshot Query(string serviceName);
    MachineServiceRollbackConfiguration QueryConfiguration(string serviceName);

    void RestoreConfiguration(string serviceName, MachineServiceRollbackConfiguration configuration);
    MachineEnvironmentVariableState CaptureMachineEnvironmentVariable(string name);
    void RestoreMachineEnvironmentVariables(IReadOnlyList<MachineEnvironmentVariableState> variables);

    /// <summary>
    /// Requests deletion of the named services within a shared budget.
    /// </summary>
    bool Remove(IReadOnlyCollection<string> serviceNames, TimeSpan budget);

    /// <summary>
    /// Definitions arrive in stop order. The budget is a TimeSpan, unlike the per-call millisecond
    /// timeouts of the install seams.
    /// </summary>
    MachineServiceReconcileResult Reconcile(
        IReadOnlyList<MachineServiceDefinition> definitionsInStopOrder,
        TimeSpan budget,
        Action beforeStart
    );
}

/// <summary>
/// Stores the durable rollback marker.
/// </summary>
internal interface IMachineServiceRollbackFileStore
{
    /// <summary>
    /// The return type is nullable, so an absent file reads as null, and maximumBytes caps how much
    /// is read.
    /// </summary>
    byte[]? ReadIfPresent(int maximumBytes);
    void WriteNew(ReadOnlySpan<byte> contents);
    void DeleteIfPresent();
}

internal interface IMachineServiceRollbackJournal
{
    /// <summary>
    /// The return type is nullable, so a missing journal loads as null rather than as a state.
    /// </summary>
    MachineServiceRollbackState? TryLoad();
    void Save(MachineServiceRollbackState state);
    void Delete();
}

internal interface IMachineUninstallRollbackFileStore
{
    byte[]? ReadIfPresent(int maximumBytes);
    void WriteNew(ReadOnlySpan<byte> contents);
    /// <summary>
    /// Unlike WriteNew, this overwrites contents that already exist, which is what the journal's
    /// Replace needs.
    /// </summary>
    void ReplaceExisting(ReadOnlySpan<byte> contents);
    void DeleteIfPresent();
}

internal interface IMachineUninstallRollbackJournal
{
    MachineUninstallRollbackState? TryLoad();
    void Save(MachineUninstallRollbackState state);
    void Replace(MachineUninstallRollbackState state);
    void Delete();
}

internal interface IMachineUninstallRollbackRuntime
{
    MachineUninstallServiceState CaptureService(MachineServiceDefinition definition);
    MachineEnvironmentVariableState CaptureMachineEnvironmentVariable(string name);
    IReadOnlyList<MachineFirewallRuleState> CaptureFirewallRules(IReadOnlyCollection<string> ruleNames);
    MachineHostsFileState CaptureHostsFile();

    /// <summary>
    /// restoreExternalState is nullable, so a restore can run without that extra action.
    /// </summary>
    MachineServiceReconcileResult RestoreServices(
        MachineServiceRollbackPlan plan,
        IReadOnlyList<MachineServiceDefinition> currentDefinitionsInStopOrder,
        IReadOnlyList<MachineUninstallServiceState> services,
        TimeSpan budget,
        Action? restoreExternalState
    );
    void RestoreMachineEnvironmentVariables(IReadOnlyList<MachineEnvironmentVariableState> variables);
    void RestoreFirewallRules(
        IReadOnlyCollection<string> knownRuleNames,
        IReadOnlyList<MachineFirewallRuleState> rules
    );
    void RestoreHostsFile(MachineHostsFileState hostsFile);
}
