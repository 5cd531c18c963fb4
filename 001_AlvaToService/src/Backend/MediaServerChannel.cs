using System.Text.Json;
using AlvaTo.Service.Auth;
using Microsoft.Extensions.Hosting;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Keeps one authenticated socket.io connection to the Media Server while an LMS token is stored.
/// Candidate endpoints are tried in <see cref="MediaServerChannelOptions.BaseUrls"/> order; a lost
/// connection, a changed token or a better endpoint leads to a new socket, with the options'
/// backoff between failed attempts. Event subscriptions are carried over to every new socket.
/// The channel also sends on the current socket for callers that hold no socket of their own.
/// </summary>
public sealed class MediaServerChannel : IHostedService, IEmitAckChannel, IProctoringEventChannel, IAsyncDisposable
{
    /// <summary>How often the loop looks at the token and the connection.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    private readonly object _gate = new();
    private readonly ITokenStore _tokens;
    private readonly Serilog.ILogger _logger;
    private readonly Func<Uri, string, IMediaServerSocket> _socketFactory;
    private readonly List<(string EventName, Func<JsonElement, Task> Handler)> _subscriptions = new();
    private MediaServerChannelOptions _options;
    private IMediaServerSocket? _socket;
    private string? _socketToken;
    private Uri? _socketUrl;
    private bool _endpointsChanged;
    private CancellationTokenSource? _stop;
    private Task? _loop;

    public MediaServerChannel(
        MediaServerChannelOptions options,
        ITokenStore tokens,
        Serilog.ILogger logger,
        Func<Uri, string, IMediaServerSocket>? socketFactory = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(logger);
        _options = options;
        _tokens = tokens;
        _logger = logger.ForContext<MediaServerChannel>();
        _socketFactory = socketFactory ??
            ((url, token) => new SocketIoMediaServerSocket(url, token, _options.Source, ConnectTimeout, _logger));
    }

    /// <summary>The socket of the latest connection; it may have dropped since.</summary>
    public IMediaServerSocket? MediaSocket
    {
        get { lock (_gate) return _socket; }
    }

    /// <summary>The endpoints tried on the next connection, best first.</summary>
    public IReadOnlyList<Uri> BaseUrls
    {
        get { lock (_gate) return _options.BaseUrls; }
    }

    /// <summary>
    /// True when <paramref name="socket"/> is the channel's socket and was opened with
    /// <paramref name="token"/>, so work done on it acts for that token's user.
    /// </summary>
    public bool IsMediaSocketAuthenticatedWith(IMediaServerSocket socket, string token)
    {
        lock (_gate)
        {
            return socket is not null && ReferenceEquals(socket, _socket) &&
                   string.Equals(_socketToken, token, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Replaces the local forwarder candidates; the cloud endpoint is always kept last. When the
    /// best endpoint changed, the next loop pass reconnects to it.
    /// </summary>
    public MediaServerEndpointUpdateResult SetLocalForwarderCandidates(IReadOnlyList<string> localForwarderUrls)
    {
        ArgumentNullException.ThrowIfNull(localForwarderUrls);
        lock (_gate)
        {
            var candidates = _options.BuildCandidateBaseUrls(localForwarderUrls);
            var changed = !candidates.SequenceEqual(_options.BaseUrls);
            if (changed)
            {
                _options = new MediaServerChannelOptions
                {
                    BaseUrl = candidates[0],
                    CandidateBaseUrls = candidates,
                    CloudBaseUrl = _options.CloudBaseUrl,
                    InitialReconnectDelay = _options.InitialReconnectDelay,
                    MaxReconnectDelay = _options.MaxReconnectDelay,
                    ReconnectJitterRatio = _options.ReconnectJitterRatio,
                    PreferredEndpointProbeInterval = _options.PreferredEndpointProbeInterval,
                    Source = _options.Source,
                    GroupId = _options.GroupId,
                };
                _endpointsChanged = true;
            }

            return new MediaServerEndpointUpdateResult(changed, _options.BaseUrls);
        }
    }

    /// <summary>
    /// Registers a handler for an inbound event on the current socket and on every later one.
    /// </summary>
    public void Subscribe(string eventName, Func<JsonElement, Task> handler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);
        ArgumentNullException.ThrowIfNull(handler);
        lock (_gate)
        {
            _subscriptions.Add((eventName, handler));
            _socket?.Subscribe(eventName, handler);
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // A second start while the loop runs is a no-op.
            if (_loop is not null && !_loop.IsCompleted) return Task.CompletedTask;
            _stop = new CancellationTokenSource();
            _loop = Task.Run(() => RunAsync(_stop.Token), CancellationToken.None);
        }
        _logger.Information("MediaServerChannel started endpoints={Endpoints}", BaseUrls.Count);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        CancellationTokenSource? stop;
        Task? loop;
        lock (_gate)
        {
            stop = _stop; loop = _loop;
            _stop = null; _loop = null;
        }
        if (stop is null) return;
        await stop.CancelAsync().ConfigureAwait(false);
        try
        {
            if (loop is not null) await loop.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            stop.Dispose();
            await ReplaceSocketAsync(null, null, null).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync(CancellationToken.None).ConfigureAwait(false);

    public async Task<JsonElement> EmitAckAsync(string eventName, object payload, TimeSpan timeout, CancellationToken ct)
    {
        var socket = RequireConnectedSocket();
        return await socket.EmitWithAckAsync(eventName, Serialize(payload), timeout, ct).ConfigureAwait(false)
            ?? throw new TimeoutException("Media server acknowledgement missing");
    }

    public Task EmitAsync(string eventName, object payload, CancellationToken ct)
        => RequireConnectedSocket().EmitAsync(eventName, Serialize(payload), ct);

    public Task EmitBinaryAsync(string eventName, byte[] data, CancellationToken ct)
        => RequireConnectedSocket().EmitBinaryAsync(eventName, data, ct);

    /// <summary>Sends a proctoring event on the current connection.</summary>
    public Task EmitProctoringAsync(string eventName, object payload, CancellationToken ct)
        => EmitAsync(eventName, payload, ct);

    /// <summary>
    /// Watches the token and the connection. Without a token no socket is kept; with one, a socket
    /// for that token on the best reachable endpoint is.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        var failedAttempts = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var token = await _tokens.GetAsync(ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(token))
                {
                    failedAttempts = 0;
                    await ReplaceSocketAsync(null, null, null).ConfigureAwait(false);
                    await Task.Delay(CheckInterval, ct).ConfigureAwait(false);
                    continue;
                }

                if (IsUsable(token))
                {
                    await Task.Delay(CheckInterval, ct).ConfigureAwait(false);
                    continue;
                }

                if (await TryConnectAsync(token, ct).ConfigureAwait(false))
                {
                    failedAttempts = 0;
                    continue;
                }

                TimeSpan delay;
                lock (_gate) delay = _options.GetReconnectDelay(failedAttempts);
                failedAttempts++;
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "MediaServerChannel loop error");
                await Task.Delay(CheckInterval, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The current socket is kept while it is connected, opened with this token, and either on the
    /// best endpoint or not displaced by a candidate change.
    /// </summary>
    private bool IsUsable(string token)
    {
        lock (_gate)
        {
            var betterEndpoint = _endpointsChanged && _socketUrl is not null && _socketUrl != _options.BaseUrls[0];
            _endpointsChanged = false;
            return _socket is { IsConnected: true } &&
                   string.Equals(_socketToken, token, StringComparison.Ordinal) && !betterEndpoint;
        }
    }

    private async Task<bool> TryConnectAsync(string token, CancellationToken ct)
    {
        await ReplaceSocketAsync(null, null, null).ConfigureAwait(false);
        foreach (var url in BaseUrls)
        {
            var socket = _socketFactory(url, token);
            List<(string EventName, Func<JsonElement, Task> Handler)> subscriptions;
            lock (_gate) subscriptions = _subscriptions.ToList();
            foreach (var (eventName, handler) in subscriptions) socket.Subscribe(eventName, handler);
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(ConnectTimeout);
                await socket.ConnectAsync(timeout.Token).ConfigureAwait(false);
                if (socket.IsConnected)
                {
                    await ReplaceSocketAsync(socket, token, url).ConfigureAwait(false);
                    _logger.Information("MediaServerChannel connected endpoint={Endpoint}", url.GetLeftPart(UriPartial.Authority));
                    return true;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                await socket.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "MediaServerChannel connect failed endpoint={Endpoint}", url.GetLeftPart(UriPartial.Authority));
            }

            await socket.DisposeAsync().ConfigureAwait(false);
        }

        return false;
    }

    private async Task ReplaceSocketAsync(IMediaServerSocket? socket, string? token, Uri? url)
    {
        IMediaServerSocket? previous;
        lock (_gate)
        {
            previous = _socket;
            if (previous is null && socket is null) return;
            _socket = socket;
            _socketToken = token;
            _socketUrl = url;
        }
        if (previous is null || ReferenceEquals(previous, socket)) return;
        try
        {
            if (previous.IsConnected) await previous.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "MediaServerChannel disconnect failed");
        }
        await previous.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>Callers without a connection get InvalidOperationException.</summary>
    private IMediaServerSocket RequireConnectedSocket()
    {
        var socket = MediaSocket;
        return socket is { IsConnected: true }
            ? socket
            : throw new InvalidOperationException("Media server is not connected");
    }

    private static string Serialize(object payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return payload is JsonElement element ? element.GetRawText() : JsonSerializer.Serialize(payload);
    }
}
