namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Restored covers both restoring owned services and restarting the ones that existed before.
/// </summary>
internal enum MachineServiceRollbackExecutionOutcome
{
    /// <summary>The installer found no durable rollback journal.</summary>
    NoJournal,

    /// <summary>Every owned service was restored and preexisting services were restarted.</summary>
    Restored,
}

/// <summary>
/// Wait first. Read ExitCode only after WaitForProcessTreeExit returns true, and call
/// TerminateProcessTree when it returns false.
/// </summary>
internal interface IUninstallApplyWorkerProcess : IDisposable
{
    /// <summary>The recorded exit status after an exit is observed.</summary>
    int ExitCode { get; }

    /// <summary>Waits for the direct worker and every one of its observed descendants.</summary>
    bool WaitForProcessTreeExit(TimeSpan timeout);

    /// <summary>Terminates the complete observed tree after a deadline expires.</summary>
    void TerminateProcessTree();
}

/// <summary>
/// Observes an already queried service process and its currently known descendants
/// without stopping the process object that the caller identified.
/// </summary>
public interface IServiceProcessLease : IDisposable
{
    /// <summary>The process identifier whose runtime identity must still match.</summary>
    int ProcessId { get; }
}

/// <summary>
/// Reads the service control manager's live lifecycle state for observable installation contracts.
/// </summary>
public interface IServiceStateProbe
{
    /// <summary>Returns the current lifecycle state without starting, creating, or modifying a service.</summary>
    ServiceLifecycleState Query(string serviceName);
}
