/*
 * Ties the local IPC server's start and stop to the host's lifetime.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace AlvaTo.Service.Ipc;

public sealed class IpcServerHostedService : IHostedService
{
    private readonly ILocalIpcServer _server;

    public IpcServerHostedService(ILocalIpcServer server)
    {
        _server = server ?? throw new ArgumentNullException(nameof(server));
    }

    public Task StartAsync(CancellationToken cancellationToken) => _server.StartAsync(cancellationToken);

    /// <summary>
    /// The host's cancellation token is not passed on, so the stop call cannot be cancelled by the
    /// host.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => _server.StopAsync();
}
