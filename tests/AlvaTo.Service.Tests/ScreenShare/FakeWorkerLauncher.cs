using System.Collections.Concurrent;
using System.Diagnostics;
using AlvaTo.Service.ScreenShare;

namespace AlvaTo.Service.Tests.ScreenShare;

/// <summary>Launcher that starts a <see cref="FakeWorker"/> in place of the worker program.</summary>
internal sealed class FakeWorkerLauncher : IWorkerProcessLauncher
{
    /// <summary>Every worker spawned, in order.</summary>
    public ConcurrentQueue<FakeWorker> Workers { get; } = new();

    /// <summary>Arguments of every spawn.</summary>
    public ConcurrentQueue<(string Path, string Pipe)> Spawns { get; } = new();

    public async Task<Process> SpawnAsync(string workerExePath, string pipeName, CancellationToken ct)
    {
        Spawns.Enqueue((workerExePath, pipeName));
        var worker = await FakeWorker.StartAsync(pipeName);
        Workers.Enqueue(worker);
        return worker.Process;
    }
}
