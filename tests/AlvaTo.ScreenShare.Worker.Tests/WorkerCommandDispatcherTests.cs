using System.IO.Pipes;
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.ScreenShare.Worker.Audio;
using AlvaTo.ScreenShare.Worker.Commands;
using AlvaTo.ScreenShare.Worker.Ipc;
using Serilog;

namespace AlvaTo.ScreenShare.Worker.Tests;

public sealed class WorkerCommandDispatcherTests : IAsyncLifetime
{
    /// <summary>
    /// Records each call in order; StartAsync records the call before throwing StartFailure, and
    /// IsRunning turns true only after a start succeeds.
    /// </summary>
    private sealed class FakeHost : IWorkerHost
    {
        public List<string> Calls { get; } = [];
        public WorkerStartArgs? Started { get; private set; }
        public Exception? StartFailure { get; set; }
        public bool IsRunning => Started is not null;
        /// <summary>
        /// A fixed id that the start reply must echo back.
        /// </summary>
        public string? MicrophoneProducerId => "mic-1";

        public Task StartAsync(WorkerStartArgs args, CancellationToken ct)
        {
            Calls.Add("start");
            if (StartFailure is not null) throw StartFailure;
            Started = args;
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken ct)
        {
            Calls.Add("stop");
            return Task.CompletedTask;
        }

        public Task SetTracksAsync(bool pinned, CancellationToken ct)
        {
            Calls.Add($"tracks:{pinned}");
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A fresh pipe name per test instance keeps concurrent tests off each other's pipe.
    /// </summary>
    private readonly string _pipeName = "alvato-worker-test-" + Guid.NewGuid().ToString("N");
    private readonly FakeHost _host = new();
    private NamedPipeServerStream _service = null!;
    private WorkerPipeClient _client = null!;
    private WorkerCommandDispatcher _dispatcher = null!;

    public async Task InitializeAsync()
    {
        // The service end: the same framing as WorkerPipeServer, one instance, no handshake.
        _service = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The wait is begun before the client connects and awaited after, so both ends of the
        // connection are in progress together.
        var accepted = _service.WaitForConnectionAsync();
        var logger = new LoggerConfiguration().CreateLogger();
        _client = new WorkerPipeClient(_pipeName, logger);
        await _client.ConnectAsync(CancellationToken.None);
        await accepted;
        _dispatcher = new WorkerCommandDispatcher(_host, _client, logger);
        // Commands written on the service end reach the dispatcher only through this handler.
        _client.CommandReceived += _dispatcher.OnCommandReceived;
    }

    public async Task DisposeAsync()
    {
        await _client.DisposeAsync();
        await _service.DisposeAsync();
    }

    /// <summary>
    /// Writes one command frame and reads exactly one reply frame; the 10 s timeout keeps a missing
    /// reply from hanging the test.
    /// </summary>
    private async Task<RpcEnvelope> CommandAsync(string id, string method, object payload)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await PipeFrame.WriteAsync(_service, id.WithParams(RpcKind.Command, method, payload).ToUtf8Bytes(), timeout.Token);
        var reply = await PipeFrame.ReadAsync(_service, timeout.Token);
        return ((ReadOnlySpan<byte>)reply!).FromUtf8Bytes();
    }

    [Fact]
    public async Task Start_and_stop_reach_the_host_and_stop_completes_StopCompleted()
    {
        var start = await CommandAsync("c1", "worker.start", new
        {
            roomId = "room-1",
            peerId = "peer-1",
            audioMode = "Microphone",
            audioSource = "mic",
            maxHeight = 720,
            qualityProfile = new { width = 1280, height = 720, frameRate = 15, bitrateKbps = 1200, spatialLayer = 1, temporalLayer = 1 },
            forceSoftwareEncoder = false,
            enableCamera = true,
        });

        Assert.Equal(("c1", RpcKind.Response), (start.Id, start.Kind));
        Assert.Equal("mic-1", start.Params.GetProperty("microphoneProducerId").GetString());
        Assert.Equal(("room-1", "peer-1", AudioMode.Microphone, 720, 15, true),
            (_host.Started!.RoomId, _host.Started.PeerId, _host.Started.AudioMode, _host.Started.MaxHeight, _host.Started.QualityProfile.FrameRate, _host.Started.EnableCamera));
        // A successful start leaves StopCompleted pending.
        Assert.False(_dispatcher.StopCompleted.IsCompleted);

        var pin = await CommandAsync("c2", "worker.setTracks", new { pinned = true });
        Assert.Equal(RpcKind.Response, pin.Kind);

        var stop = await CommandAsync("c3", "worker.stop", new { });
        Assert.Equal(("c3", RpcKind.Response), (stop.Id, stop.Kind));
        // StopCompleted may complete after the reply, so the test waits for it up to 5 s.
        await _dispatcher.StopCompleted.WaitAsync(TimeSpan.FromSeconds(5));
        // The host saw the three commands in the order they were sent.
        Assert.Equal(["start", "tracks:True", "stop"], _host.Calls);
    }

    [Fact]
    public async Task A_failed_start_and_an_unknown_method_are_answered_with_errors()
    {
        _host.StartFailure = new InvalidOperationException("no capture");

        // A numeric audioMode still parses: the error carries the host's own message, so the host
        // was called.
        var start = await CommandAsync("c1", "worker.start", new { roomId = "r", peerId = "p", audioMode = 0 });
        var unknown = await CommandAsync("c2", "worker.nope", new { });

        Assert.Equal((RpcKind.Error, "start_failed", "no capture"),
            (start.Kind, start.Params.GetProperty("code").GetString(), start.Params.GetProperty("message").GetString()));
        Assert.Equal((RpcKind.Error, "method_not_found"), (unknown.Kind, unknown.Params.GetProperty("code").GetString()));
        // Neither error completes StopCompleted.
        Assert.False(_dispatcher.StopCompleted.IsCompleted);
    }

    [Fact]
    public async Task The_pipe_client_returns_the_service_reply_to_a_signaling_request()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Left unawaited, since the reply is only written below.
        var request = _client.SendAsync("get-rtp-capabilities", new { roomId = "room-1" }, timeout.Token);
        var sent = ((ReadOnlySpan<byte>)(await PipeFrame.ReadAsync(_service, timeout.Token))!).FromUtf8Bytes();
        // The reply reuses the request id, which the client matches to the pending request.
        await PipeFrame.WriteAsync(_service, sent.Id.WithParams(RpcKind.Response, sent.Method, new { rtpCapabilities = new { codecs = 1 } }).ToUtf8Bytes(), timeout.Token);

        var reply = (JsonElement)(await request.WaitAsync(timeout.Token))!;

        Assert.Equal((RpcKind.Command, "room-1"), (sent.Kind, sent.Params.GetProperty("roomId").GetString()));
        Assert.Equal(1, reply.GetProperty("rtpCapabilities").GetProperty("codecs").GetInt32());
    }
}
