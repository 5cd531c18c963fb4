using AlvaTo.Common.Ipc;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Ipc;

/// <summary>
/// Answers the watchdog's <c>health.ping</c> (sent every second with <c>{ts}</c>) with
/// <c>{ok: true}</c>, so a reply proves the pipe server is dispatching.
/// </summary>
public sealed class HealthIpcHandlers : IHostedService
{
    /// <summary>Method name the watchdog pings.</summary>
    public const string HealthPingMethod = "health.ping";

    private readonly ILocalIpcServer _ipc;
    private readonly ILogger _logger;

    /// <summary>Creates the handler over the shared IPC server.</summary>
    public HealthIpcHandlers(ILocalIpcServer ipc, ILogger logger)
    {
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _logger = logger?.ForContext<HealthIpcHandlers>() ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _ipc.Register(HealthPingMethod, HandlePingAsync);
        _logger.Information("HealthIpcHandlers: {Method} registered", HealthPingMethod);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private static Task<RpcEnvelope> HandlePingAsync(RpcEnvelope req, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(req.Id.WithParams("response", req.Method, new { ok = true }));
    }
}
