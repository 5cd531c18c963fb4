/*
 * Serves the current PacProxyPolicy's script over a loopback HTTP listener so the system proxy
 * setting can point at PacUrl. StartAsync picks a port if none was given, starts the listener and
 * runs ServeLoopAsync in the background. Each request, whatever its path, gets the script rendered
 * from a snapshot of the policy. UpdatePolicy may swap the policy at any time, and StopAsync or
 * DisposeAsync cancel the loop and wait for it to end.
 */
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace AlvaTo.Service.Guards.Network;

/// <summary>
/// 로컬 HTTP 서버로 PAC 스크립트를 제공하는 사용자 모드 프록시.
/// </summary>
public sealed class PacProxyServer : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Serilog.ILogger _logger;
    private readonly object _policyLock = new();
    private PacProxyPolicy _policy;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// 0 means choose a free port at start; PacUrl reports port 0 until StartAsync has run.
    /// </summary>
    private int _port;
    private bool _disposed;

    public PacProxyServer(Serilog.ILogger logger, PacProxyPolicy? initialPolicy = null, int port = 0)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<PacProxyServer>();
        _policy = initialPolicy ?? new PacProxyPolicy();
        _port = port;
    }

    public int Port => _port;

    public string PacUrl => $"http://127.0.0.1:{_port}/proxy.pac";

    public void UpdatePolicy(PacProxyPolicy next)
    {
        ArgumentNullException.ThrowIfNull(next);
        lock (_policyLock)
        {
            _policy = next;
        }
    }

    public Task StartAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_listener.IsListening)
        {
            return Task.CompletedTask;
        }

        int portToUse = _port == 0 ? FindFreePort() : _port;
        _port = portToUse;
        // Prefixes are reset so a restart listens only on the current port.
        _listener.Prefixes.Clear();
        _listener.Prefixes.Add($"http://127.0.0.1:{portToUse}/");
        _listener.Start();

        // Linked token: cancelling the caller's token or calling StopAsync both end the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Unwrap makes _loop track completion of the whole async loop, not just its first
        // synchronous part.
        _loop = Task.Factory.StartNew(
            () => ServeLoopAsync(_cts.Token),
            _cts.Token,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default).Unwrap();

        _logger.Information("PacProxyServer 시작 (port={Port})", portToUse);
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (!_listener.IsListening)
        {
            return;
        }

        // Stopping the listener makes the pending GetContextAsync throw, which is how the loop
        // exits while it waits for a request.
        _cts?.Cancel();
        try
        {
            _listener.Stop();
        }
        catch (ObjectDisposedException)
        {
        }

        if (_loop is not null)
        {
            try
            {
                await _loop.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // 리스너가 종료되어도 안전하게 무시.
            }
        }
    }

    private async Task ServeLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (HttpListenerException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            try
            {
                PacProxyPolicy snapshot;
                // The policy reference is copied under the lock and rendered outside it, so
                // UpdatePolicy never waits on a slow response.
                lock (_policyLock)
                {
                    snapshot = _policy;
                }

                string pac = snapshot.RenderPac();
                byte[] bytes = Encoding.UTF8.GetBytes(pac);
                ctx.Response.ContentType = "application/x-ns-proxy-autoconfig";
                ctx.Response.ContentLength64 = bytes.Length;
                await ctx.Response.OutputStream.WriteAsync(bytes, ct).ConfigureAwait(false);
                ctx.Response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "PAC 응답 실패");
            }
            finally
            {
                // Runs even after a failed write, so the connection is always closed.
                ctx.Response.Close();
            }
        }
    }

    private static int FindFreePort()
    {
        // 검사 후 즉시 listener를 닫기 때문에 OS가 같은 포트를 다른 프로세스에 재할당할
        // 이론적 race가 있다.
        var l = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 lets the OS choose an unused port, which is read back from LocalEndpoint.
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Set before stopping so StartAsync throws from here on.
        _disposed = true;
        await StopAsync().ConfigureAwait(false);
        _listener.Close();
        _cts?.Dispose();
    }
}
