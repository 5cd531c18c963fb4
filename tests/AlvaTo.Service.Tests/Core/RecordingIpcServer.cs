using System.Collections.Concurrent;
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Ipc;

namespace AlvaTo.Service.Tests.Core;

/// <summary>
/// ILocalIpcServer that keeps the handlers registered on it and records broadcasts, so a test
/// calls a handler's own registered delegate without a pipe.
/// </summary>
internal sealed class RecordingIpcServer : ILocalIpcServer
{
    private readonly ConcurrentDictionary<string, Func<RpcEnvelope, CancellationToken, Task<RpcEnvelope>>> _handlers = new();
    private readonly ConcurrentQueue<RpcEnvelope> _broadcasts = new();

    public string PipeName { get; } = "alvato.test." + Guid.NewGuid().ToString("N");

    public IEnumerable<RpcEnvelope> Broadcasts => _broadcasts;

    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;

    public Task StopAsync() => Task.CompletedTask;

    public void Register(string method, Func<RpcEnvelope, CancellationToken, Task<RpcEnvelope>> handler)
        => _handlers[method] = handler;

    public Task BroadcastEventAsync(RpcEnvelope evt, CancellationToken ct = default)
    {
        _broadcasts.Enqueue(evt);
        return Task.CompletedTask;
    }

    /// <summary>Sends a command through the delegate registered for <paramref name="method"/>.</summary>
    public Task<RpcEnvelope> CallAsync(string method, object? parameters = null)
    {
        Assert.True(_handlers.TryGetValue(method, out var handler), $"{method} not registered");
        var request = Guid.NewGuid().ToString("N").WithParams("command", method, parameters ?? new { });
        return handler!(request, CancellationToken.None);
    }

    /// <summary>Waits (briefly) for a broadcast of <paramref name="method"/>.</summary>
    public async Task<RpcEnvelope> WaitForBroadcastAsync(string method)
    {
        for (var i = 0; i < 200; i++)
        {
            var found = _broadcasts.FirstOrDefault(e => e.Method == method);
            if (found is not null) return found;
            await Task.Delay(10);
        }
        throw new TimeoutException($"no {method} broadcast");
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>Reads reply parameters.</summary>
internal static class Reply
{
    public static string Str(this RpcEnvelope e, string name) => e.Params.GetProperty(name).ToString();

    public static JsonElement Get(this RpcEnvelope e, string name) => e.Params.GetProperty(name);
}
