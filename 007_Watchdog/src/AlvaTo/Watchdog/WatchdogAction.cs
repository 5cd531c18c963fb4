namespace AlvaTo.Watchdog;

/// <summary>
/// Describes what a single <see cref="WatchdogLoop.RunOnceAsync"/> pass actually
/// did. Consumers pattern-match on this so distinct outcomes can be
/// observed without poking at internal state.
/// </summary>
public enum WatchdogAction
{
    /// <summary>
    /// The service is not yet reachable but the
    /// <see cref="WatchdogLoopOptions.ServiceDownGracePeriod"/> has not
    /// elapsed; the loop is simply waiting.
    /// </summary>
    WaitingForService = 0,

    /// <summary>
    /// A healthy pipe connection was established and the most recent
    /// <c>health.ping</c> round-trip succeeded.
    /// </summary>
    HealthOk = 3,

    /// <summary>
    /// A pipe connection could not be (re)established for at least the
    /// grace period and <see cref="IServiceController.StartAsync(CancellationToken)"/>
    /// was called.
    /// </summary>
    StartedService = 1,

    /// <summary>
    /// <c>health.ping</c> failed for at least the grace period while the
    /// service was not running; the watchdog asked the SCM to start the
    /// service.
    /// </summary>
    HealthFailedStartedService = 4,

    /// <summary>
    /// The service was running but unresponsive; the watchdog stopped and
    /// started it again through <see cref="IServiceController.RestartAsync(CancellationToken)"/>.
    /// </summary>
    RestartedService = 5,

    /// <summary>
    /// The watchdog tried to request a service start but could not
    /// (e.g. the SCM rejected the request, or recovery was refused for an
    /// IPC access or protocol failure). Best-effort: the next pass tries again.
    /// </summary>
    ServiceStartFailed = 2,
}
