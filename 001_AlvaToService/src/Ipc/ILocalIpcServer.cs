using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlvaTo.Common;
using AlvaTo.Common.Diagnostics;
using AlvaTo.Common.Ipc;

namespace AlvaTo.Service.Ipc;

public interface ILocalIpcServer : IAsyncDisposable
{
    string PipeName { get; }
    Task StartAsync(CancellationToken ct);
    Task StopAsync();
    /// <summary>
    /// Handlers are keyed by method name, such as auth.valvanor.set. Each one returns the reply
    /// envelope for its request.
    /// </summary>
    void Register(string method, Func<RpcEnvelope, CancellationToken, Task<RpcEnvelope>> handler);
    Task BroadcastEventAsync(RpcEnvelope evt, CancellationToken ct = default);
}
