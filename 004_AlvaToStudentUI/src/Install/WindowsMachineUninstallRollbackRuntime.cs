/*
 * Captures machine state before an uninstall (services, machine environment variables, firewall
 * rules, the hosts file) and restores it on rollback. Most capture and restore members forward to
 * static Windows runtimes. RestoreServices holds the main logic. It checks the whole plan, removes
 * services the plan lists for removal, then hands the services to reconcile to
 * MachineServiceReconciler with a callback. That callback writes back each service's saved
 * configuration, registry tree and security descriptor, then calls the caller's external-state
 * restore. Every service step draws on one time budget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace AlvaTo.Student.UI.Install;

internal sealed class WindowsMachineUninstallRollbackRuntime
    : IMachineUninstallRollbackRuntime
{
    /// <summary>
    /// One service runtime serves the queries in CaptureService and the trust check, and is passed
    /// to the reconciler.
    /// </summary>
    private readonly WindowsMachineServiceRuntime _serviceRuntime = new();
    public MachineUninstallServiceState CaptureService(MachineServiceDefinition definition)
    {
        // The policy gets a one-element definition list and query delegates that ignore their
        // argument. Single() throws unless exactly one entry comes back.
        MachineServiceRollbackEntry entry = MachineServiceRollbackPolicy.Capture(
            [definition],
            _ => _serviceRuntime.Query(definition.Name),
            _ => WindowsServiceRollbackConfigurationRuntime.Query(definition.Name),
            [],
            null).Services.Single();
        // A missing service keeps only its rollback entry. RestoreServices later throws
        // InvalidDataException if the plan asks to restore a service whose snapshots are null.
        if (!entry.Existed)
        {
            return new(entry, null, null, null);
        }

        return new(
            entry,
            WindowsServiceSecurityDescriptorRuntime.Query(definition.Name),
            WindowsRegistrySnapshotRuntime.CaptureServiceTree(definition.Name),
            WindowsServiceScmConfigurationRuntime.Query(definition.Name));
    }

    public MachineEnvironmentVariableState CaptureMachineEnvironmentVariable(string name) =>
        WindowsRegistrySnapshotRuntime.CaptureMachineEnvironmentVariable(name);

    public IReadOnlyList<MachineFirewallRuleState> CaptureFirewallRules(
        IReadOnlyCollection<string> ruleNames) =>
        WindowsFirewallRollbackRuntime.Capture(ruleNames);

    public MachineHostsFileState CaptureHostsFile() =>
        WindowsHostsRollbackRuntime.Capture();

    public MachineServiceReconcileResult RestoreServices(
        MachineServiceRollbackPlan plan,
        IReadOnlyList<MachineServiceDefinition> currentDefinitionsInStopOrder,
        IReadOnlyList<MachineUninstallServiceState> services,
        TimeSpan budget,
        Action restoreExternalState)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(restoreExternalState);
        // A zero or negative budget fails before any machine state is touched.
        if (budget <= TimeSpan.Zero)
        {
            throw new TimeoutException("Machine uninstall rollback budget is exhausted.");
        }

        Stopwatch elapsed = Stopwatch.StartNew();
        // Names are matched case-insensitively. ToDictionary throws if two definitions differ only
        // by case. The lookup below throws KeyNotFoundException for a name to remove that has no
        // current definition.
        Dictionary<string, MachineServiceDefinition> currentDefinitions =
            currentDefinitionsInStopOrder.ToDictionary(
                definition => definition.Name,
                StringComparer.OrdinalIgnoreCase);
        // Every service is checked before any is removed. One untrusted, still-present service
        // aborts the rollback with nothing removed.
        foreach (string serviceName in plan.ServiceNamesToRemove)
        {
            MachineServiceDefinition definition = currentDefinitions[serviceName];
            MachineServiceSnapshot current = _serviceRuntime.Query(serviceName);
            if (current.State != ServiceLifecycleState.Missing &&
                !MachineServiceRegistrationPolicy.IsTrustedExisting(definition, current))
            {
                throw new InvalidOperationException(
                    $"Service '{serviceName}' is not trusted for uninstall rollback removal.");
            }
        }

        if (plan.ServiceNamesToRemove.Count > 0)
        {
            BoundedServiceUninstaller uninstaller = new(
                new WindowsServiceUninstallRuntime());
            // Remaining is recomputed, so time spent on the checks above counts against the
            // budget. It throws TimeoutException once the budget is used up.
            if (!uninstaller.Remove(
                    plan.ServiceNamesToRemove,
                    Remaining(budget, elapsed)))
            {
                // The failure names the first service in the list, whichever one actually failed.
                return new MachineServiceReconcileResult(
                    MachineServiceReconcileOutcome.VerificationFailed,
                    plan.ServiceNamesToRemove[0],
                    "Originally missing service could not be removed.");
            }
        }

        // With nothing to reconcile, external state is restored directly and success is reported.
        if (plan.DefinitionsInStopOrder.Count == 0)
        {
            restoreExternalState();
            return new MachineServiceReconcileResult(
                MachineServiceReconcileOutcome.Succeeded,
                null,
                null);
        }

        // The captured states are looked up by plan name. A configuration restore for a service
        // that was never captured throws KeyNotFoundException.
        Dictionary<string, MachineUninstallServiceState> statesByName =
            services.ToDictionary(
                state => state.Service.Name,
                StringComparer.OrdinalIgnoreCase);
        MachineServiceReconciler reconciler = new(_serviceRuntime);
        return reconciler.Reconcile(
            plan.DefinitionsInStopOrder,
            Remaining(budget, elapsed),
            () =>
            {
                // For each service in start order, the steps run in this order: rollback
                // configuration, SCM configuration, registry tree, security descriptor, and
                // finally a check of the SCM configuration against the snapshot.
                foreach (MachineServiceConfigurationRestore restore in
                         plan.ConfigurationsToRestoreInStartOrder)
                {
                    MachineUninstallServiceState state = statesByName[restore.Name];
                    MachineServiceScmConfigurationState scm = state.ScmConfiguration
                        ?? throw new InvalidDataException(
                        $"Service '{restore.Name}' SCM snapshot is missing.");
                    WindowsServiceRollbackConfigurationRuntime.Restore(
                        restore.Name,
                        restore.Configuration);
                    WindowsServiceScmConfigurationRuntime.Restore(restore.Name, scm);
                    WindowsRegistrySnapshotRuntime.RestoreServiceTree(
                        restore.Name,
                        state.Registry ?? throw new InvalidDataException(
                            $"Service '{restore.Name}' registry snapshot is missing."));
                    WindowsServiceSecurityDescriptorRuntime.Restore(
                        restore.Name,
                        state.SecurityDescriptorSddl ?? throw new InvalidDataException(
                            $"Service '{restore.Name}' security descriptor is missing."));
                    WindowsServiceScmConfigurationRuntime.Verify(restore.Name, scm);
                }

                // External state is restored only after every service configuration in the loop
                // has been restored without throwing.
                restoreExternalState();
            });
    }

    public void RestoreMachineEnvironmentVariables(
        IReadOnlyList<MachineEnvironmentVariableState> variables) =>
        WindowsRegistrySnapshotRuntime.RestoreMachineEnvironmentVariables(variables);

    public void RestoreFirewallRules(
        IReadOnlyCollection<string> knownRuleNames,
        IReadOnlyList<MachineFirewallRuleState> rules) =>
        WindowsFirewallRollbackRuntime.Restore(knownRuleNames, rules);

    public void RestoreHostsFile(MachineHostsFileState hostsFile) =>
        WindowsHostsRollbackRuntime.Restore(hostsFile);

    /// <summary>
    /// Example: with a budget of 30 s and 12 s elapsed, 18 s is returned. At 30 s or later it
    /// throws instead of returning zero.
    /// </summary>
    private static TimeSpan Remaining(TimeSpan budget, Stopwatch startedAt)
    {
        TimeSpan remaining = budget - startedAt.Elapsed;
        if (remaining <= TimeSpan.Zero)
        {
            throw new TimeoutException("Machine uninstall rollback budget is exhausted.");
        }

        return remaining;
    }
}
