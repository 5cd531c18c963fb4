/*
 * Runs the screen-share worker in one of two modes chosen by the first argument. In pipe mode it
 * connects to a named pipe served by another process and handles commands until one of three
 * things happens first: a worker stop completes, the connection drops, or Ctrl+C is pressed.
 * Otherwise it captures the monitor for 30 seconds, encodes each simulcast layer, and writes each
 * layer to its own .h264 file in the temp directory. Main returns 0 on normal exit, 1 on a fatal
 * or connect failure, and 2 on bad pipe arguments, and flushes the log on every path.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using AlvaTo.ScreenShare.Worker.Capture.Wgc;
using AlvaTo.ScreenShare.Worker.Commands;
using AlvaTo.ScreenShare.Worker.Encoding;
using AlvaTo.ScreenShare.Worker.Ipc;
using Serilog;

namespace AlvaTo.ScreenShare.Worker;

/// <summary>
/// 진입점. 인자로 <c>pipe &lt;name&gt;</c> 를 주면 Service 쪽 명명 파이프 서버에 붙어 명령을 처리한다.
/// 그 외에는 캡처 → <see cref="EncoderPipeline"/> 를 거쳐 각 simulcast layer RID 별로 H.264 파일을
/// 임시 디렉토리에 떨궈 ffplay/VLC 로 시각 검증할 수 있게 한다.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // The logger is set before anything else, so failures in either mode, including argument
        // errors, are recorded.
        Log.Logger = AlvaTo.Common.Logging.SerilogBootstrap.Configure("worker");
        try
        {
            // pipe 모드: `pipe <name>` — Service 쪽 명명 파이프 서버에 붙는다.
            if (args.Length > 0 && string.Equals(args[0], "pipe", StringComparison.OrdinalIgnoreCase))
            {
                // "pipe" is compared case-insensitively. With no arguments or any other first
                // argument, dump mode runs, and it only logs the arguments.
                return await RunPipeAsync(args).ConfigureAwait(false);
            }

            return await RunDumpAsync(args).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "ScreenShare.Worker 치명적 오류");
            return 1;
        }
        finally
        {
            // This runs after returns from both the try and the catch, so the fatal message is
            // flushed before the process exits.
            await Log.CloseAndFlushAsync().ConfigureAwait(false);
        }
    }

    private static async Task<int> RunPipeAsync(string[] args)
    {
        if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]))
        {
            Log.Error("pipe 모드 사용법: pipe <pipeName>  (예: pipe AlvaToScreenShareWorker)");
            return 2;
        }

        var pipeName = args[1];
        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so Ctrl+C unwinds through the stop and dispose
        // steps below instead of ending abruptly.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        Log.Information("ScreenShare.Worker 시작 (pipe) pipe={Pipe}", pipeName);

        // These are declared outside the try so the finally disposes only what was created. If
        // ConnectAsync fails, host is still null and only the client is disposed.
        WorkerPipeClient? client = null;
        WorkerHost? host = null;
        WorkerCommandDispatcher? dispatcher = null;
        try
        {
            client = new WorkerPipeClient(pipeName, Log.Logger);
            try
            {
                await client.ConnectAsync(cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "pipe 모드: 연결 실패 pipe={Pipe}", pipeName);
                return 1;
            }

            var publisher = new PipeStatsPublisher(client);
            host = new WorkerHost(client, Log.Logger, publisher);

            dispatcher = new WorkerCommandDispatcher(host, client, Log.Logger);
            client.CommandReceived += dispatcher.OnCommandReceived;
            // The Disconnected task is captured once, so the IsCompleted check after the wait
            // looks at the same task that WhenAny watched.
            var connectionLost = client.Disconnected;

            // worker.stop 수신(=StopCompleted) 또는 연결 끊김 또는 Ctrl+C 중 먼저 오는 것.
            var cancelTask = Task.Delay(Timeout.Infinite, cts.Token);
            // The infinite delay completes, as canceled, only when cts is cancelled. WhenAny never
            // throws for a canceled task, so Ctrl+C simply ends the wait.
            _ = await Task.WhenAny(connectionLost, cancelTask, dispatcher.StopCompleted).ConfigureAwait(false);

            // Unsubscribing before stopping the host keeps commands that arrive during shutdown
            // away from the dispatcher.
            client.CommandReceived -= dispatcher.OnCommandReceived;
            // If several signals completed together, the log reports the first one matched, in
            // this order.
            if (dispatcher.StopCompleted.IsCompleted)
            {
                Log.Information("pipe 모드: worker.stop 완료로 종료 요청됨");
            }
            else if (connectionLost.IsCompleted)
            {
                Log.Information("pipe 모드: Service 와의 연결이 종료됨");
            }
            else
            {
                Log.Information("pipe 모드: Ctrl+C 로 종료 요청됨");
            }

            try
            {
                // CancellationToken.None is used because cts may already be cancelled. A failed
                // stop is only logged, and the exit code stays 0.
                await host.StopAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception hsEx)
            {
                Log.Warning(hsEx, "pipe 모드: host.StopAsync 실패");
            }
            return 0;
        }
        finally
        {
            // The host is disposed before the client, the reverse of their creation order.
            if (host is not null)
            {
                await host.DisposeAsync().ConfigureAwait(false);
            }
            if (client is not null)
            {
                await client.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private static async Task<int> RunDumpAsync(string[] args)
    {
        Log.Information("ScreenShare.Worker 시작 (dump mode) args=[{Args}]", string.Join(" ", args));

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        using var device = new D3D11DeviceHolder();
        var capture = new WgcCaptureSource(device, Log.Logger);
        await using (capture.ConfigureAwait(false))
        {
            await capture.StartAsync(cts.Token).ConfigureAwait(false);

            // simulcast layer 는 모니터 원본 해상도 기준으로 산출.
            var layers = SimulcastLayerSpec.DefaultLayers(capture.MonitorWidth, capture.MonitorHeight);
            // 하드웨어 우선은 끄고 인코더 cascade 를 사용한다.
            var pipeline = new EncoderPipeline(device.Device, layers, Log.Logger,
                forceSoftware: true);
            await using (pipeline.ConfigureAwait(false))
            {
                // The monitor size is passed to Configure before StartAsync.
                pipeline.Configure(capture.MonitorWidth, capture.MonitorHeight);
                await pipeline.StartAsync(cts.Token).ConfigureAwait(false);

                var dumpDir = Path.Combine(Path.GetTempPath(), "fp-screenshare-dump");
                Directory.CreateDirectory(dumpDir);
                // One file is opened per layer RID before the handlers are attached. Duplicate
                // RIDs would make ToDictionary throw.
                var streams = layers.ToDictionary(
                    l => l.Rid,
                    l => File.Create(Path.Combine(dumpDir, $"{l.Rid}.h264")));

                pipeline.LayerFrameEncoded += (_, frame) =>
                {
                    if (streams.TryGetValue(frame.Rid, out var s))
                    {
                        // Locking on each file stream keeps a frame's prefix and payload
                        // contiguous if the event is raised from more than one thread.
                        lock (s)
                        {
                            // This is the four-byte Annex B start code, written before each frame
                            // so raw-stream players can find frame boundaries.
                            s.WriteByte(0); s.WriteByte(0); s.WriteByte(0); s.WriteByte(1);
                            s.Write(frame.NalUnits.Span);
                        }
                    }
                };

                capture.FrameArrived += (_, f) =>
                {
                    // The capture handler blocks on the pipeline's async call, so each frame is
                    // fully handed to the pipeline before the handler returns. Cancellation during
                    // shutdown is swallowed silently.
                    try { pipeline.OnCapturedFrameAsync(f, cts.Token).GetAwaiter().GetResult(); }
                    catch (OperationCanceledException) { }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "FrameArrived → pipeline 전달 중 예외");
                    }
                };

                Log.Information(
                    "Dump dir: {Dir} monitor={W}x{H}. 30초 후 자동 종료 (또는 Ctrl+C).",
                    dumpDir, capture.MonitorWidth, capture.MonitorHeight);

                try
                {
                    // The delay ends after 30 seconds or on Ctrl+C. Cancellation is caught, so
                    // cleanup still runs.
                    await Task.Delay(TimeSpan.FromSeconds(30), cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }

                // CancellationToken.None is used because cts may already be cancelled at this
                // point.
                await capture.StopAsync(CancellationToken.None).ConfigureAwait(false);

                foreach (var kv in streams)
                {
                    // Each file is closed in its own try, so a failure on one layer does not skip
                    // the rest. The size is read after Dispose, once all buffered bytes are on
                    // disk.
                    try
                    {
                        kv.Value.Flush();
                        kv.Value.Dispose();
                        var path = Path.Combine(dumpDir, $"{kv.Key}.h264");
                        var size = new FileInfo(path).Length;
                        Log.Information("dump 완료 layer={Rid} size={Size} path={Path}", kv.Key, size, path);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "dump 스트림 정리 중 예외 layer={Rid}", kv.Key);
                    }
                }

                Log.Information("ScreenShare.Worker 정상 종료 dir={Dir}", dumpDir);
                return 0;
            }
        }
    }
}
