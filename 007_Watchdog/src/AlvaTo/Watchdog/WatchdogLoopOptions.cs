namespace AlvaTo.Watchdog;

/// <summary>
/// Tunable parameters for <see cref="WatchdogLoop"/>.
/// </summary>
/// <remarks>
/// Immutable record. Tests can either inherit these defaults or override
/// individual properties with an object initializer or a <c>with</c> expression.
/// </remarks>
public sealed record WatchdogLoopOptions
{
    /// <summary>
    /// Pipe name to connect to. Defaults to the canonical
    /// <c>alvato.v1</c> name; tests override this so parallel runs
    /// don't fight over a shared namespace.
    /// </summary>
    public string PipeName { get; init; } = "alvato.v1";

    /// <summary>
    /// Upper bound passed to
    /// <see cref="AlvaTo.Common.Ipc.IPipeClient.ConnectAsync(TimeSpan, CancellationToken)"/> on each
    /// reconnect attempt.
    /// </summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// How long health/connect failures must continue before the watchdog
    /// asks the SCM to start the service. The grace period lets the SCM
    /// finish a brief restart cycle without the watchdog racing it.
    /// </summary>
    public TimeSpan ServiceDownGracePeriod { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Delay between consecutive <see cref="WatchdogLoop.RunOnceAsync"/>
    /// passes made by <see cref="WatchdogLoop.RunAsync"/>.
    /// </summary>
    public TimeSpan HealthPingInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// How long to wait for the service to answer a <c>health.ping</c>
    /// before treating the call as a failure.
    /// </summary>
    public TimeSpan HealthPongTimeout { get; init; } = TimeSpan.FromSeconds(1);
}
