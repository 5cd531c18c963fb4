/*
 * Contract for a pipe connection that sends commands awaiting a typed response and notifications
 * awaiting none, and passes incoming envelopes to observers.
 */
namespace AlvaTo.Common.Ipc;

public interface IPipeClient : IAsyncDisposable
{
    Task ConnectAsync(TimeSpan connectTimeout, CancellationToken ct);
    bool IsConnected { get; }
    /// <summary>The handshake nonce for this connection, valid once
    /// <see cref="ConnectAsync"/> succeeds.</summary>
    string HandshakeNonce { get; }
    /// <summary>
    /// The timeout applies to each call and is separate from the connect timeout.
    /// </summary>
    Task<TResponse> SendCommandAsync<TResponse>(string method, object? parameters, TimeSpan timeout, CancellationToken ct);
    Task SendNotifyAsync(string method, object? parameters, CancellationToken ct);
    IDisposable SubscribeEvents(IObserver<RpcEnvelope> observer);
}
