using AlvaTo.Common.Ipc;
using AlvaTo.Common.Logging;
using AlvaTo.Watchdog;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

// <summary>
// AlvaTo.Watchdog console entry point.
// </summary>
// <remarks>
// Runs as the WinSvc <c>AlvaToWatchdog</c> when started via
// <c>Microsoft.Extensions.Hosting.WindowsServices</c>; in interactive
// (developer) sessions it behaves identically but does not register with
// the SCM. The <see cref="WatchdogLoop"/> is the single authority; this
// host only owns the .NET <see cref="IHost"/> lifecycle and Serilog
// logging. Single watchdog instance is named mutex protected.
// </remarks>
internal class Program
{
    /// <summary>
    /// Returns 0 after a normal host shutdown, 1 when another instance holds the mutex, and 2 when
    /// the host throws.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        bool created;
        // The "Global\" prefix makes the mutex visible across all sessions, so a service instance
        // and an interactive instance still exclude each other.
        Mutex mutex = new(false, "Global\\AlvaTo.Watchdog", out created);
        // When created is false, another process already owns the name and this process must not
        // run a second loop.
        if (!created)
        {
            // This handle was never the owner, so it is only released before exiting.
            mutex.Dispose();
            Console.Error.WriteLine("[watchdog] another AlvaTo.Watchdog instance is already running; exiting.");
            return 1;
        }

        // Logging is configured only after the single-instance check, so a rejected second
        // instance writes to stderr and not to the shared log.
        ILogger logger = SerilogBootstrap.Configure("watchdog");

        try
        {
            HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
            // This sets the SCM service name. Under an interactive session AddWindowsService has
            // no effect, so the same host runs as a console app.
            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "AlvaToWatchdog";
            });
            // The same Serilog logger instance is registered so that the hosted service and the
            // loop write through one configured pipeline.
            builder.Services.AddSingleton(logger);
            builder.Services.AddHostedService(sp => new WatchdogHostedService(sp.GetRequiredService<ILogger>()));

            using IHost host = builder.Build();
            await host.RunAsync().ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex)
        {
            logger.Fatal(ex, "AlvaTo.Watchdog terminated unexpectedly");
            return 2;
        }
        finally
        {
            // Flushing here runs on both normal and fatal exit, so the Fatal entry above is
            // written before the process ends.
            Log.CloseAndFlush();
            // The mutex is held for the whole host lifetime and released last, so a new instance
            // cannot start while this one is still flushing.
            mutex.Dispose();
        }
    }
}

/// <summary>
/// Owns a <see cref="WatchdogLoop"/> for the lifetime of the process and
/// bridges .NET <see cref="IHostedService"/> shutdown tokens to the loop's
/// cancellation. Reconnects use fresh clients created by
/// <see cref="DefaultPipeClientFactory"/>.
/// </summary>
internal sealed class WatchdogHostedService : BackgroundService
{
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes the hosted-service wrapper around <see cref="WatchdogLoop"/>.
    /// </summary>
    /// <param name="logger">Serilog logger.</param>
    public WatchdogHostedService(ILogger logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Default options are used, so the pipe name, timeouts and grace period come from the
        // WatchdogLoopOptions initializers.
        WatchdogLoopOptions opts = new WatchdogLoopOptions();
        DefaultPipeClientFactory factory = new DefaultPipeClientFactory(opts.PipeName, this._logger);
        // This name must match the SCM name of the monitored service. It is separate from the
        // watchdog's own name, AlvaToWatchdog.
        WindowsServiceController controller = new WindowsServiceController("AlvaToService", this._logger);
        // await using disposes the loop's current pipe client when ExecuteAsync returns, including
        // on host stop.
        await using WatchdogLoop loop = new WatchdogLoop(factory, controller, opts, this._logger);

        this._logger.Information(
            "AlvaTo.Watchdog starting (pipe={Pipe}, interval={Interval}ms)",
            opts.PipeName,
            opts.HealthPingInterval.TotalMilliseconds);
        // Host stop cancels stoppingToken, which ends RunAsync without any service restart.
        await loop.RunAsync(stoppingToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Real <see cref="IPipeClientFactory"/> backed by
/// <see cref="PipeClient"/>. Creates a fresh client per call so a dead
/// pipe handle is never reused.
/// </summary>
internal sealed class DefaultPipeClientFactory : IPipeClientFactory
{
    private readonly string _pipeName;
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes the factory.
    /// </summary>
    /// <param name="pipeName">Service-side IPC pipe name.</param>
    /// <param name="logger">Logger forwarded to each new client.</param>
    public DefaultPipeClientFactory(string pipeName, ILogger logger)
    {
        _pipeName = pipeName;
        _logger = logger;
    }

    /// <inheritdoc />
    public global::AlvaTo.Common.Ipc.IPipeClient Create() => new PipeClient(_pipeName, _logger);
}
