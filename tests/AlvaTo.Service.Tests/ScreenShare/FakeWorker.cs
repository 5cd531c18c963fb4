using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using AlvaTo.Common.Ipc;

namespace AlvaTo.Service.Tests.ScreenShare;

/// <summary>
/// Stands in for the screen-share worker: a placeholder process plus a pipe client that speaks
/// like 002's WorkerPipeClient (PipeFrame + RpcEnvelope, no handshake), records every command it
/// receives and answers each with a response. On <c>worker.stop</c> it answers, then ends its process.
/// </summary>
internal sealed class FakeWorker
{
    private readonly NamedPipeClientStream _pipe;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    private FakeWorker(Process process, NamedPipeClientStream pipe)
    {
        Process = process;
        _pipe = pipe;
    }

    public Process Process { get; }

    /// <summary>Commands seen on the wire, in order.</summary>
    public ConcurrentQueue<RpcEnvelope> Commands { get; } = new();

    /// <summary>Starts a placeholder process and connects to <paramref name="pipeName"/>.</summary>
    public static async Task<FakeWorker> StartAsync(string pipeName)
    {
        var startInfo = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("ping", "-n 120 127.0.0.1")
            : new ProcessStartInfo("sleep", "120");
        startInfo.UseShellExecute = false;
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.Start();

        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
        var worker = new FakeWorker(process, pipe);
        _ = Task.Run(worker.ReadLoopAsync);
        return worker;
    }

    /// <summary>Sends a worker → service event.</summary>
    public async Task SendEventAsync(string method, object payload)
    {
        await _writeLock.WaitAsync();
        try
        {
            var envelope = Guid.NewGuid().ToString("N").WithParams(RpcKind.Event, method, payload);
            await PipeFrame.WriteAsync(_pipe, envelope.ToUtf8Bytes(), CancellationToken.None);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>An unexpected exit: the process dies and its pipe closes.</summary>
    public void Crash()
    {
        try { Process.Kill(); }
        catch (InvalidOperationException) { } // already gone or disposed by the coordinator
        _pipe.Dispose();
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            while (await PipeFrame.ReadAsync(_pipe, CancellationToken.None) is { } bytes)
            {
                var envelope = ((ReadOnlySpan<byte>)bytes).FromUtf8Bytes();
                if (envelope.Kind != RpcKind.Command) continue;
                Commands.Enqueue(envelope);
                await _writeLock.WaitAsync();
                try
                {
                    var reply = envelope.Id.WithParams(RpcKind.Response, envelope.Method, new { ok = true });
                    await PipeFrame.WriteAsync(_pipe, reply.ToUtf8Bytes(), CancellationToken.None);
                }
                finally
                {
                    _writeLock.Release();
                }
                if (envelope.Method == "worker.stop") Crash();
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }
}
