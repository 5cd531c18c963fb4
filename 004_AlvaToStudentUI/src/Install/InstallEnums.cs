namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Invalid is kept apart from Coordinator, so a recognized verb with bad arguments is not treated
/// as no verb.
/// </summary>
internal enum LegacyMachineMigrationCommandKind
{
    /// <summary>No legacy-migration verb was requested.</summary>
    Coordinator,

    /// <summary>The elevated helper asked by the running coordinator.</summary>
    Worker,

    /// <summary>A recognized verb appeared with invalid helper arguments.</summary>
    Invalid,
}

/// <summary>
/// Uninstall Prepare, Apply and Rollback each have a Worker variant. UninstallCommit and the
/// install commands do not.
/// </summary>
public enum MachineInstallCommandKind
{
    Configure,
    Rollback,
    Commit,
    UninstallPrepare,
    UninstallPrepareWorker,
    UninstallApply,
    UninstallApplyWorker,
    UninstallRollback,
    UninstallRollbackWorker,
    UninstallCommit,
}

/// <summary>
/// A retried prepare reports AlreadyPrepared instead of failing.
/// </summary>
internal enum MachineUninstallPrepareOutcome
{
    /// <summary>The machine was captured for removal.</summary>
    Prepared,

    /// <summary>A retry found the prior request already prepared.</summary>
    AlreadyPrepared,
}

internal enum MachineUninstallRollbackOutcome
{
    /// <summary>No rollback journal existed.</summary>
    NoJournal,

    /// <summary>A preparation-only rollback removed its journal.</summary>
    DiscardedPrepared,

    /// <summary>An application rollback restored captured external state.</summary>
    Restored,
}

/// <summary>
/// Numeric values matter when cast: Removed is 0, AlreadyAbsent 1, Deferred 10, Refused 11 and
/// Incomplete 12. Inserting members before Deferred shifts none of the last three, but reordering
/// does.
/// </summary>
internal enum LegacyMachineMigrationOutcome
{
    /// <summary>The targeted legacy installation existed and was removed.</summary>
    Removed,

    /// <summary>No installation or partial legacy ownership remained.</summary>
    AlreadyAbsent,

    /// <summary>A newer ready installation blocked removal.</summary>
    Deferred = 10,

    /// <summary>The request was inconsistent with the verified installation.</summary>
    Refused,

    /// <summary>An owned partial removal needs another elevated attempt.</summary>
    Incomplete,
}

internal enum LegacyMachineProbeState
{
    Absent,
    Supported,
    Unsupported,
}

/// <summary>
/// Registry targets are the 32-bit uninstall entry and the App Paths entry in both registry views.
/// </summary>
internal enum LegacyRegistryTarget
{
    Uninstall32,
    AppPath32,
    AppPath64,
}

internal enum LegacyUserShortcutTarget
{
    Desktop,
    StartMenu,
}

/// <summary>
/// Declared in the same order as the Windows SC_ACTION_TYPE values 0 to 3.
/// </summary>
public enum MachineServiceFailureActionType
{
    None,
    Restart,
    Reboot,
    RunCommand,
}

public enum MachineServiceReconcileOutcome
{
    /// <summary>Every service was stopped and exactly matched the manifest.</summary>
    Succeeded,

    /// <summary>A current service resisted stopping or a new service did not exist.</summary>
    Rejected,

    RebootRequired,

    /// <summary>The surrounding installer wall-clock budget expired.</summary>
    TimedOut,

    /// <summary>The service no longer reported the new managed definition.</summary>
    VerificationFailed,
}

/// <summary>
/// Missing means the service control manager has no such service. Stopped and Running describe one
/// that exists.
/// </summary>
public enum ServiceLifecycleState
{
    Missing,
    Stopped,
    Running,
}

internal enum ServiceTreeRestorePhase
{
    SetExpectedValuesAndFlush,
    PruneUnexpectedStateAndFlush,
    ApplySecurityDescriptor,
}
