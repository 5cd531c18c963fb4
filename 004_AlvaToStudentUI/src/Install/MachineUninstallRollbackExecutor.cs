/*
 * Runs a machine uninstall as a transaction recorded in a persisted journal. Prepare captures
 * services, environment variables, named firewall rules and the hosts file once. BeginApply marks
 * the journal Applying and reads it back to confirm the change, and then either Commit deletes the
 * journal or Rollback restores from it. Each step reloads the journal and validates it against the
 * given service definitions and the environment and firewall names fixed at construction. A
 * Prepared journal must still match a fresh capture before it is reused or advanced, and Rollback
 * keeps its whole run inside a time budget.
 */
using System.Diagnostics;
using System.IO;

namespace AlvaTo.Student.UI.Install;

internal sealed class MachineUninstallRollbackExecutor
{
    private readonly IMachineUninstallRollbackJournal _journal;
    private readonly IMachineUninstallRollbackRuntime _runtime;
    private readonly IReadOnlyList<string> _environmentNames;
    private readonly IReadOnlyCollection<string> _firewallRuleNames;

    public MachineUninstallRollbackExecutor(
        IMachineUninstallRollbackJournal journal,
        IMachineUninstallRollbackRuntime runtime,
        IReadOnlyList<string> environmentNames,
        IReadOnlyCollection<string> firewallRuleNames)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(environmentNames);
        ArgumentNullException.ThrowIfNull(firewallRuleNames);
        _journal = journal;
        _runtime = runtime;
        // Copies of the name lists are kept, so later changes to the caller's collections do not
        // change what is captured or validated.
        _environmentNames = environmentNames.ToArray();
        _firewallRuleNames = firewallRuleNames.ToArray();
    }

    /// <summary>
    /// Writes a journal only when none exists. An existing Prepared journal that matches a fresh
    /// capture returns AlreadyPrepared without writing.
    /// </summary>
    public MachineUninstallPrepareOutcome Prepare(
        IReadOnlyList<MachineServiceDefinition> definitionsInStopOrder)
    {
        var existing = _journal.TryLoad();
        if (existing != null)
        {
            Validate(existing, definitionsInStopOrder);
            // An Applying journal means the machine may already be partly changed, so it is
            // neither reused nor recaptured.
            if (existing.Phase == MachineUninstallRollbackPhase.Applying)
            {
                throw new InvalidOperationException(
                    "An interrupted machine uninstall must be rolled back before retrying.");
            }

            EnsureMatchesCurrent(existing, definitionsInStopOrder);
            return MachineUninstallPrepareOutcome.AlreadyPrepared;
        }

        var state = CaptureCurrent(definitionsInStopOrder);
        _journal.Save(state);
        return MachineUninstallPrepareOutcome.Prepared;
    }

    public void BeginApply(IReadOnlyList<MachineServiceDefinition> definitionsInStopOrder)
    {
        var state = _journal.TryLoad()
            ?? throw new InvalidOperationException(
                "A valid machine uninstall rollback journal is required before apply.");
        Validate(state, definitionsInStopOrder);
        if (state.Phase != MachineUninstallRollbackPhase.Prepared)
        {
            throw new InvalidOperationException("Machine uninstall rollback journal is already applying.");
        }

        // The machine must still equal the journaled state before the phase moves; otherwise a
        // rollback would restore data that no longer matches the machine.
        EnsureMatchesCurrent(state, definitionsInStopOrder);
        var applying = state with { Phase = MachineUninstallRollbackPhase.Applying };
        _journal.Replace(applying);
        // The journal is read back, so a write that did not take effect is reported instead of the
        // apply being treated as recorded.
        var persisted = _journal.TryLoad()
            ?? throw new IOException("Machine uninstall rollback phase transition was not persisted.");
        Validate(persisted, definitionsInStopOrder);
        if (persisted.Phase != MachineUninstallRollbackPhase.Applying ||
            persisted.TransactionId != state.TransactionId)
        {
            throw new IOException("Machine uninstall rollback phase transition could not be verified.");
        }
    }

    public MachineUninstallRollbackOutcome Rollback(
        IReadOnlyList<MachineServiceDefinition> definitionsInStopOrder,
        TimeSpan budget)
    {
        // A zero or negative budget throws before the journal is read.
        if (budget <= TimeSpan.Zero)
        {
            throw new TimeoutException("Machine uninstall rollback budget is exhausted.");
        }

        var state = _journal.TryLoad();
        if (state == null)
        {
            return MachineUninstallRollbackOutcome.NoJournal;
        }

        // Validation also runs for Prepared journals, so a malformed journal throws instead of
        // being deleted.
        var servicePlan = Validate(state, definitionsInStopOrder);
        // In the Prepared phase the apply never began, so there is nothing to restore and the
        // journal is dropped.
        if (state.Phase == MachineUninstallRollbackPhase.Prepared)
        {
            _journal.Delete();
            return MachineUninstallRollbackOutcome.DiscardedPrepared;
        }

        var stopwatch = Stopwatch.StartNew();
        // Reapplies the journaled environment variables, firewall rules and hosts file. It runs
        // before and after service restoration and is also handed to RestoreServices as a
        // callback.
        void restoreExternalState()
        {
            _runtime.RestoreMachineEnvironmentVariables(state.EnvironmentVariables);
            _runtime.RestoreFirewallRules(_firewallRuleNames, state.FirewallRules);
            _runtime.RestoreHostsFile(state.HostsFile);
        }

        restoreExternalState();
        var result = _runtime.RestoreServices(
            servicePlan,
            definitionsInStopOrder,
            state.Services,
            Remaining(budget, stopwatch),
            restoreExternalState);
        // On failure the exception leaves the journal in place, so a later rollback can try again.
        if (result.Outcome != MachineServiceReconcileOutcome.Succeeded)
        {
            throw new InvalidOperationException(
                $"Machine uninstall rollback failed ({result.Outcome}: {result.ServiceName}): {result.Message}");
        }

        restoreExternalState();
        // A final budget check; an overrun throws here, before Delete, so the journal survives.
        Remaining(budget, stopwatch);
        _journal.Delete();
        return MachineUninstallRollbackOutcome.Restored;
    }

    /// <summary>
    /// Deletes the journal whatever its phase.
    /// </summary>
    public void Commit() => _journal.Delete();

    private MachineServiceRollbackPlan Validate(
        MachineUninstallRollbackState state,
        IReadOnlyList<MachineServiceDefinition> definitionsInStopOrder)
        => MachineUninstallRollbackPolicy.ValidateAndBuildServicePlan(
            state,
            definitionsInStopOrder,
            _environmentNames,
            _firewallRuleNames);

    private MachineUninstallRollbackState CaptureCurrent(
        IReadOnlyList<MachineServiceDefinition> definitionsInStopOrder)
        => MachineUninstallRollbackPolicy.Capture(
            definitionsInStopOrder,
            _environmentNames,
            _firewallRuleNames,
            _runtime.CaptureService,
            _runtime.CaptureMachineEnvironmentVariable,
            _runtime.CaptureFirewallRules,
            _runtime.CaptureHostsFile);

    private void EnsureMatchesCurrent(
        MachineUninstallRollbackState state,
        IReadOnlyList<MachineServiceDefinition> definitionsInStopOrder)
    {
        var current = CaptureCurrent(definitionsInStopOrder);
        if (!MachineUninstallRollbackPolicy.StateMatches(state, current))
        {
            throw new InvalidOperationException(
                "Existing machine uninstall rollback journal does not match current machine state.");
        }
    }

    /// <summary>
    /// For example, a 30-second budget with 12 seconds elapsed leaves 18 seconds; 30 seconds or
    /// more elapsed throws TimeoutException.
    /// </summary>
    private static TimeSpan Remaining(TimeSpan budget, Stopwatch startedAt)
    {
        var remaining = budget - startedAt.Elapsed;
        if (remaining <= TimeSpan.Zero)
        {
            throw new TimeoutException("Machine uninstall rollback budget is exhausted.");
        }

        return remaining;
    }
}
