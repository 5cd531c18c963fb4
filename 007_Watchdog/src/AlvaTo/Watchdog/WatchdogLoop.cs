using System.Diagnostics;
using AlvaTo.Common.Ipc;
using Serilog;

using IPipeClient = AlvaTo.Common.Ipc.IPipeClient;

namespace AlvaTo.Watchdog;

/// <summary>
/// Single-instance service-lifecycle decision maker. Each call to
/// <see cref="RunOnceAsync"/> represents one watchdog observation pass:
/// try to keep a pipe handle to the service, ping it, escalate to
/// starting or restarting the Windows Service when sustained failure is
/// observed, and return a <see cref="WatchdogAction"/> describing what was done.
///
/// A single pass has no internal retry loop, so each
/// "ping → decide → act" cycle is fully observable and trivially
/// unit-testable with fake or real pipe factories and service controllers.
/// <see cref="RunAsync"/> repeats passes, waiting
/// <see cref="WatchdogLoopOptions.HealthPingInterval"/> between them.
/// </summary>
public sealed class WatchdogLoop : IAsyncDisposable
{
    private readonly IPipeClientFactory _pipeFactory;
    private readonly IServiceController _serviceController;
    private readonly WatchdogLoopOptions _options;
    private readonly ILogger _logger;

    private IPipeClient? _client;
    /// <summary>
    /// This is null while healthy. It runs from the first failure after the last success and is
    /// used to measure the grace period.
    /// </summary>
    private Stopwatch? _disconnectedSince;
    private bool _disposed;

    /// <summary>
    /// Initializes a new <see cref="WatchdogLoop"/>.
    /// </summary>
    /// <param name="pipeFactory">
    /// Source of fresh <see cref="AlvaTo.Common.Ipc.IPipeClient"/> instances. Each
    /// successful <c>ConnectAsync</c> replaces any prior instance owned by
    /// this loop.
    /// </param>
    /// <param name="serviceController">
    /// Wrapper around <c>AlvaToService</c>. See
    /// <see cref="IServiceController"/>.
    /// </param>
    /// <param name="options">Loop tuning knobs.</param>
    /// <param name="logger">Serilog watchdog logger.</param>
    public WatchdogLoop(
        IPipeClientFactory pipeFactory,
        IServiceController serviceController,
        WatchdogLoopOptions options,
        ILogger logger)
    {
        _pipeFactory = pipeFactory ?? throw new ArgumentNullException(nameof(pipeFactory));
        _serviceController = serviceController ?? throw new ArgumentNullException(nameof(serviceController));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Performs one watchdog observation pass and returns the resulting
    /// <see cref="WatchdogAction"/>.
    /// </summary>
    /// <param name="ct">Host cancellation; observed by all I/O.</param>
    public async Task<WatchdogAction> RunOnceAsync(CancellationToken ct)
    {
        // After DisposeAsync a pass would create a client that nothing disposes, so the pass is
        // rejected.
        ObjectDisposedException.ThrowIf(this._disposed, this);

        // A client that has dropped its connection is treated like no client, and a fresh one is
        // built.
        if (this._client is null || !this._client.IsConnected)
        {
            return await this.TryConnectAsync(ct).ConfigureAwait(false);
        }

        return await this.ProbeHealthAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Long-running supervision primitive. The provided cancellation token
    /// stops the watchdog without triggering a service restart.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // Exceptions other than host cancellation are logged, and the loop continues on the next
        // interval. One failed pass never stops supervision.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await this.RunOnceAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Watchdog loop iteration threw; continuing");
            }

            try
            {
                // The interval is measured between the end of one pass and the start of the next,
                // so a pass that reaches RestartAsync can delay the next ping by up to its 30 s
                // deadline.
                await Task.Delay(this._options.HealthPingInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task<WatchdogAction> TryConnectAsync(CancellationToken ct)
    {
        // Any stale client is disposed first, so at most one pipe handle is open.
        await this.DisposeClientAsync().ConfigureAwait(false);
        IPipeClient candidate = this._pipeFactory.Create();

        try
        {
            await candidate.ConnectAsync(this._options.ConnectTimeout, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // On host shutdown the candidate is closed and the cancellation rethrown. This is not
            // counted as a service failure.
            await this.SafeDisposeAsync(candidate).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // The failed candidate is never stored in _client, so the next pass starts from a
            // fresh factory client.
            await this.SafeDisposeAsync(candidate).ConfigureAwait(false);
            return await this.HandleConnectFailureAsync(ex, ct).ConfigureAwait(false);
        }

        this._client = candidate;
        this._logger.Information("Watchdog: pipe connected (nonce={Nonce})", candidate.HandshakeNonce);

        // Connect is itself a positive observation. Still flow into the
        // same code path as a health.ping response so we don't have to
        // maintain two "recovery" branches.
        return await this.ProbeHealthAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// This shares the grace rule with the ping path, and a connect failure does not reset a clock
    /// already started by a ping failure.
    /// </summary>
    private Task<WatchdogAction> HandleConnectFailureAsync(Exception ex, CancellationToken ct)
    {
        // Lazy-start clock: the first failure begins the grace period.
        if (this._disconnectedSince is null)
        {
            this._disconnectedSince = Stopwatch.StartNew();
        }

        // With the default 3 s grace and 1 s interval, about three failed passes occur before
        // recovery is requested.
        if (this._disconnectedSince.Elapsed < this._options.ServiceDownGracePeriod)
        {
            this._logger.Debug(
                ex,
                "Watchdog: pipe connect failed (elapsed {Elapsed} of grace {Grace}); waiting",
                this._disconnectedSince.Elapsed,
                this._options.ServiceDownGracePeriod);
            return Task.FromResult(WatchdogAction.WaitingForService);
        }

        return this.RequestServiceStartAsync(ex, connectFailure: true, ct);
    }

    private async Task<WatchdogAction> ProbeHealthAsync(CancellationToken ct)
    {
        IPipeClient client = this._client!;

        try
        {
            await client.SendCommandAsync<HealthPingResult>(
                "health.ping",
                new { ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                this._options.HealthPongTimeout,
                ct).ConfigureAwait(false);

            // One successful ping clears the failure clock, so the grace period starts again at
            // the next failure.
            this._disconnectedSince = null;
            this._logger.Debug("Watchdog: health.ping ok");
            return WatchdogAction.HealthOk;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            this._logger.Warning(ex, "Watchdog: health.ping failed");
            // After a failed ping the client is dropped, so the next pass reconnects instead of
            // reusing a suspect handle.
            await this.DisposeClientAsync().ConfigureAwait(false);

            if (this._disconnectedSince is null)
            {
                this._disconnectedSince = Stopwatch.StartNew();
            }

            if (this._disconnectedSince.Elapsed < this._options.ServiceDownGracePeriod)
            {
                return WatchdogAction.WaitingForService;
            }

            return await this.RequestServiceStartAsync(ex, connectFailure: false, ct).ConfigureAwait(false);
        }
    }

    private async Task<WatchdogAction> RequestServiceStartAsync(
        Exception cause,
        bool connectFailure,
        CancellationToken ct)
    {
        // Keep availability yielding instead of crash-looping, without
        // masking access-control or malformed-control-message failures.
        if (cause is TimeoutException
            || cause is OperationCanceledException
            || cause is IOException io && (io.HResult & 0xffff) != 5)
        {
            bool serviceRunning = false;
            try
            {
                serviceRunning =
                    await this._serviceController.IsRunningAsync(ct).ConfigureAwait(false);
                // If the service is running but unreachable, it is restarted. Otherwise it is only
                // started.
                await (serviceRunning
                        ? this._serviceController.RestartAsync(ct)
                        : this._serviceController.StartAsync(ct))
                    .ConfigureAwait(false);
                // The clock restarts after a recovery request, so the next request waits one more
                // full grace period. This gives the service time to come up without a restart
                // loop.
                this._disconnectedSince = Stopwatch.StartNew();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception startFailure)
            {
                this._logger.Error(
                    startFailure,
                    "Watchdog: service start request failed (cause: {Cause})",
                    cause.Message);
                // _disconnectedSince is left running, so the next failed pass past the grace
                // period retries at once.
                return WatchdogAction.ServiceStartFailed;
            }

            this._logger.Warning(
                "Watchdog: requested service recovery restart={Restart} (reason: {Reason})",
                serviceRunning,
                connectFailure ? "pipe connect failure" : "health.ping failure");
            return serviceRunning
                ? WatchdogAction.RestartedService
                : connectFailure ? WatchdogAction.StartedService : WatchdogAction.HealthFailedStartedService;
        }

        // Clearing the clock means a refused recovery restarts the grace period and cannot
        // escalate on the next pass without a fresh full grace period.
        this._disconnectedSince = null;
        this._logger.Error(
            "Watchdog: recovery refused for IPC access/protocol failure {ErrorType}",
            cause.GetType().Name);
        return WatchdogAction.ServiceStartFailed;
    }

    private async Task DisposeClientAsync()
    {
        if (this._client is null)
        {
            return;
        }

        await this.SafeDisposeAsync(this._client).ConfigureAwait(false);
        this._client = null;
    }

    private async Task SafeDisposeAsync(IPipeClient client)
    {
        try
        {
            await client.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            this._logger.Debug(ex, "Watchdog: error disposing pipe client");
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // A second DisposeAsync is a no-op.
        if (this._disposed)
        {
            return;
        }

        this._disposed = true;
        await this.DisposeClientAsync().ConfigureAwait(false);
    }

    /// <summary>Strongly-typed response container for health.ping.</summary>
    private sealed record HealthPingResult(bool Ok);
}
