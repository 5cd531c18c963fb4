using System.Collections.Specialized;
using System.Text.Json;
using SocketIOClient;

namespace AlvaTo.Service.Backend;

/// <summary>
/// <see cref="IMediaServerSocket"/> over one socket.io connection (SocketIOClient). The LMS token
/// goes in the handshake's auth object; the client does not reconnect by itself, the owning
/// <see cref="MediaServerChannel"/> decides when to connect again.
/// </summary>
public sealed class SocketIoMediaServerSocket : IMediaServerSocket
{
    private readonly SocketIO _client;
    private readonly Serilog.ILogger _logger;

    public SocketIoMediaServerSocket(Uri url, string token, string source, TimeSpan connectionTimeout, Serilog.ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<SocketIoMediaServerSocket>();
        _client = new SocketIO(url, new SocketIOOptions
        {
            Reconnection = false,
            ConnectionTimeout = connectionTimeout,
            Auth = new { token },
            Query = new NameValueCollection { ["source"] = source },
        });
        _client.OnConnected += (_, _) => Connected?.Invoke(this, EventArgs.Empty);
        _client.OnDisconnected += (_, reason) => Disconnected?.Invoke(this, reason ?? string.Empty);
    }

    public bool IsConnected => _client.Connected;

    /// <summary>The default namespace; the channel joins rooms inside it.</summary>
    public string NamespacePath => "/";

    public event EventHandler? Connected;
    public event EventHandler<string>? Disconnected;

    public Task ConnectAsync(CancellationToken ct) => _client.ConnectAsync(ct);

    /// <summary>
    /// Hands the event's first argument to <paramref name="handler"/>; an event without arguments
    /// arrives as an undefined element. Handler failures are logged and do not reach the client.
    /// </summary>
    public void Subscribe(string eventName, Func<JsonElement, Task> handler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);
        ArgumentNullException.ThrowIfNull(handler);
        _client.On(eventName, async context =>
        {
            try
            {
                await handler(ReadFirst(() => context.GetValue<JsonElement>(0))).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Media server event handler failed event={Event}", eventName);
            }
        });
    }

    public Task EmitAsync(string eventName, string payloadJson, CancellationToken ct)
        => _client.EmitAsync(eventName, [Parse(payloadJson)], ct);

    public Task EmitBinaryAsync(string eventName, byte[] data, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(data);
        return _client.EmitAsync(eventName, [data], ct);
    }

    /// <summary>
    /// Emits with an acknowledgement callback and waits for the first ack argument. Returns null
    /// when no ack arrives within <paramref name="timeout"/>.
    /// </summary>
    public async Task<JsonElement?> EmitWithAckAsync(
        string eventName, string payloadJson, TimeSpan timeout, CancellationToken ct)
    {
        var ack = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
        await _client.EmitAsync(eventName, [Parse(payloadJson)], message =>
        {
            ack.TrySetResult(ReadFirst(() => message.GetValue<JsonElement>(0)));
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        try
        {
            return await ack.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    public Task DisconnectAsync(CancellationToken ct) => _client.DisconnectAsync(ct);

    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        return ValueTask.CompletedTask;
    }

    private static JsonElement Parse(string payloadJson)
    {
        using var document = JsonDocument.Parse(payloadJson);
        return document.RootElement.Clone();
    }

    private static JsonElement ReadFirst(Func<JsonElement> read)
    {
        try
        {
            return read().Clone();
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or JsonException or InvalidOperationException)
        {
            return default;
        }
    }
}
