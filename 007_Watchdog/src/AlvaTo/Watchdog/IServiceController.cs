namespace AlvaTo.Watchdog;

/// <summary>
/// Minimal async wrapper around <c>System.ServiceProcess.ServiceController</c>
/// for the Windows Service this watchdog monitors. Splitting the SCM
/// surface behind an interface lets <see cref="WatchdogLoop"/> be unit
/// tested without touching the real service controller (and without
/// needing the service installed in the test environment).
/// </summary>
public interface IServiceController
{
    /// <summary>
    /// Asks the SCM to start the service. Returns when the start
    /// request has been acknowledged (or rejected); does not wait for
    /// the service to reach <see cref="System.ServiceProcess.ServiceControllerStatus.Running"/>.
    /// </summary>
    Task StartAsync(CancellationToken ct);

    /// <summary>
    /// Asks the SCM to stop and start the service as one recovery.
    /// Implementations must refresh stale observations, enforce absolute
    /// deadlines, never retry inside the operation, and make no access-control
    /// change. Throws if the service reaches a terminal failure or deadline.
    /// </summary>
    Task RestartAsync(CancellationToken ct);

    /// <summary>
    /// Reports whether the service is currently in
    /// <see cref="System.ServiceProcess.ServiceControllerStatus.Running"/>.
    /// </summary>
    Task<bool> IsRunningAsync(CancellationToken ct);
}
