using System.Runtime.Versioning;
using System.ServiceProcess;
using Serilog;

namespace AlvaTo.Watchdog;

/// <summary>
/// Sync wrapper around <see cref="System.ServiceProcess.ServiceController"/> exposed as an async
/// <see cref="IServiceController"/>. SCM calls are blocking by design and
/// we don't want <see cref="WatchdogLoop.RunOnceAsync"/> to deadlock
/// against a slow service stop.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsServiceController : IServiceController
{
    private readonly string _serviceName;
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes a wrapper bound to a single Windows Service by name.
    /// </summary>
    /// <param name="serviceName">SCM service name (e.g. "AlvaToService").</param>
    /// <param name="logger">Logger; failures during Start are logged here first.</param>
    public WindowsServiceController(string serviceName, ILogger logger)
    {
        this._serviceName = serviceName ?? throw new ArgumentNullException(nameof(serviceName));
        this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken ct)
    {
        // System.ServiceProcess.ServiceController is sync; off-thread it so
        // we never hold an awaiter against a slow SCM write.
        return Task.Run(
            () =>
            {
                using global::System.ServiceProcess.ServiceController service =
                    new global::System.ServiceProcess.ServiceController(this._serviceName);
                try
                {
                    // Refresh() picks up the latest status — ServiceController
                    // caches the initial value otherwise.
                    service.Refresh();
                    // Skipping the start in StartPending avoids the SCM error raised when Start is
                    // called on a service that is already starting.
                    if (service.Status == ServiceControllerStatus.Running
                        || service.Status == ServiceControllerStatus.StartPending)
                    {
                        this._logger.Debug(
                            "WindowsServiceController: {Service} already {Status}; skipping Start",
                            this._serviceName,
                            service.Status);
                        return;
                    }

                    service.Start();
                }
                catch (InvalidOperationException ex) when (ex.InnerException is System.ComponentModel.Win32Exception)
                {
                    this._logger.Error(ex, "WindowsServiceController: Start failed for {Service}", this._serviceName);
                    throw;
                }
            },
            ct);
    }

    /// <inheritdoc />
    public async Task RestartAsync(CancellationToken ct)
    {
        using global::System.ServiceProcess.ServiceController service = new(this._serviceName);
        // A single 30 s budget covers both stop and start. When it is exceeded, TimeoutException
        // reaches the loop as a failed start request.
        await ServiceRecovery.RestartAsync(
                new RecoverySession(service),
                TimeSpan.FromSeconds(30),
                ct)
            .ConfigureAwait(false);
        this._logger.Warning(
            "WindowsServiceController: restarted unresponsive {Service}",
            this._serviceName);
    }

    /// <inheritdoc />
    public Task<bool> IsRunningAsync(CancellationToken ct)
    {
        return Task.Run(
            () =>
            {
                try
                {
                    using global::System.ServiceProcess.ServiceController service =
                        new global::System.ServiceProcess.ServiceController(this._serviceName);
                    service.Refresh();
                    // StartPending, StopPending and Paused all count as not running, so the caller
                    // takes the StartAsync path for them.
                    return service.Status == ServiceControllerStatus.Running;
                }
                catch (InvalidOperationException)
                {
                    // Service may not be installed yet; report not-running so
                    // the caller can act accordingly.
                    return false;
                }
            },
            ct);
    }

    /// <summary>
    /// Thin SCM adapter. The adapter is intentionally free of recovery
    /// policy: state observation, bounded stop, and bounded start live in
    /// <see cref="ServiceRecovery.RestartAsync"/>.
    /// </summary>
    private sealed class RecoverySession : IServiceRecoverySession
    {
        private readonly global::System.ServiceProcess.ServiceController service;

        public RecoverySession(global::System.ServiceProcess.ServiceController service)
        {
            this.service = service;
        }

        public ServiceControllerStatus Status => this.service.Status;

        public bool IsDisabled => this.service.StartType == ServiceStartMode.Disabled;

        public void Refresh()
        {
            this.service.Refresh();
        }

        public void RequestStop()
        {
            // Stop only sends the control and returns at once; ServiceRecovery polls for Stopped
            // within its own deadline.
            this.service.Stop();
        }

        public void Start()
        {
            this.service.Start();
        }
    }
}
