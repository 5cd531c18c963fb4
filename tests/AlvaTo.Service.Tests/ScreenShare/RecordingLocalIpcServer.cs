using System.Collections.Concurrent;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Ipc;

namespace AlvaTo.Service.Tests.ScreenShare;

/// <summary>Local IPC server that only records broadcast events.</summary>
internal sealed class RecordingLocalIpcServer : ILocalIpcServer
{
    /// <summary>
    /// A blocking collection lets a test wait for a broadcast with a timeout through TryTake.
    /// </summary>
    public BlockingCollection<RpcEnvelope> Broadcasts { get; } = new();

    public string PipeName => "recording";

    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;

    public Task StopAsync() => Task.CompletedTask;

    /// <summary>
    /// Handlers are dropped; this server only records broadcasts.
    /// </summary>
    public void Register(string method, Func<RpcEnvelope, CancellationToken, Task<RpcEnvelope>> handler)
    {
    }

    public Task BroadcastEventAsync(RpcEnvelope evt, CancellationToken ct = default)
    {
        // If ct is already cancelled, Add throws and nothing is recorded.
        Broadcasts.Add(evt, ct);
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
