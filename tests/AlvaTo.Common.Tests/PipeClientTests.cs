using System.Collections.Concurrent;
using System.IO.Pipes;
using AlvaTo.Common.Ipc;

namespace AlvaTo.Common.Tests;

/// <summary>PipeClient against a small pipe server speaking the service's side of the protocol.</summary>
public sealed class PipeClientTests
{
    /// <summary>
    /// This bounds each step. The 30 s token bounds the whole test, server side included.
    /// </summary>
    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(5);

    private sealed record EchoReply(string Echo);

    private sealed class Recorder : IObserver<RpcEnvelope>
    {
        public ConcurrentQueue<RpcEnvelope> Seen { get; } = new();
        public void OnNext(RpcEnvelope value) => Seen.Enqueue(value);
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }

    private static NamedPipeServerStream NewServer(out string pipeName)
    {
        // A fresh name per test keeps parallel runs apart, since the server allows a single
        // instance.
        pipeName = "alvato.test." + Guid.NewGuid().ToString("N");
        return new NamedPipeServerStream(
            pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    private static Task SendAsync(Stream stream, string id, string kind, string method, object payload, CancellationToken ct)
        => PipeFrame.WriteAsync(stream, id.WithParams(kind, method, payload).ToUtf8Bytes(), ct);

    private static async Task<RpcEnvelope?> ReceiveAsync(Stream stream, CancellationToken ct)
    {
        var frame = await PipeFrame.ReadAsync(stream, ct);
        // A null frame means the peer closed cleanly between frames.
        return frame is null ? null : RpcEnvelopeExtensions.FromUtf8Bytes(frame);
    }

    [Fact]
    public async Task Client_handshakes_takes_the_replay_and_gets_a_reply_and_an_error()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await using var server = NewServer(out var pipeName);
        // The server speaks first: handshake, replay begin, replayed events, then replay end with
        // the same revision. Only then does it answer commands.
        var serverTask = Task.Run(async () =>
        {
            var ct = cts.Token;
            await server.WaitForConnectionAsync(ct);
            await SendAsync(server, "h", RpcKind.Event, "ipc.handshake", new { nonce = "nonce-1" }, ct);
            await SendAsync(server, "b", RpcKind.Event, "ipc.replay.begin", new { revision = 7 }, ct);
            await SendAsync(server, "m", RpcKind.Event, "mode.changed", new { newMode = "Idle" }, ct);
            await SendAsync(server, "e", RpcKind.Event, "ipc.replay.end", new { revision = 7 }, ct);

            var command = await ReceiveAsync(server, ct);
            Assert.Equal((RpcKind.Command, "echo"), (command!.Kind, command.Method));
            var text = command.Params.GetProperty("text").GetString();
            // The reply reuses the command's id; that is how the client pairs it with the waiting
            // call.
            await SendAsync(server, command.Id, RpcKind.Response, command.Method, new { echo = text }, ct);

            var failing = await ReceiveAsync(server, ct);
            // The code and message of the error payload come back as ErrorCode and Message on
            // RpcErrorException.
            await SendAsync(server, failing!.Id, RpcKind.Error, failing.Method,
                new { code = "method_not_found", message = "no such method" }, ct);
        });

        var recorder = new Recorder();
        await using var client = new PipeClient(pipeName);
        // Subscribing before connecting is needed to see the replay, which arrives during
        // ConnectAsync.
        using var subscription = client.SubscribeEvents(recorder);
        await client.ConnectAsync(StepTimeout, cts.Token);

        Assert.True(client.IsConnected);
        Assert.Equal("nonce-1", client.HandshakeNonce);
        // The initial replay reaches subscribers before ConnectAsync returns; its markers do not.
        Assert.Equal(new[] { "mode.changed" }, recorder.Seen.Select(e => e.Method));

        var reply = await client.SendCommandAsync<EchoReply>("echo", new { text = "hi" }, StepTimeout, cts.Token);
        Assert.Equal("hi", reply?.Echo);

        var error = await Assert.ThrowsAsync<RpcErrorException>(
            () => client.SendCommandAsync<EchoReply>("exam.missing", new EmptyPayload(), StepTimeout, cts.Token));
        Assert.Equal(("exam.missing", "method_not_found"), (error.Method, error.ErrorCode));
        Assert.Contains("no such method", error.Message);

        // Awaiting the server task brings its assertion failures into this test.
        await serverTask.WaitAsync(cts.Token);
    }

    [Theory]
    [InlineData("mismatched revision", typeof(InvalidDataException))]
    [InlineData("frame before replay begin", typeof(InvalidDataException))]
    [InlineData("handshake without nonce", typeof(InvalidOperationException))]
    public async Task Connect_fails_on_a_malformed_opening(string opening, Type expected)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await using var server = NewServer(out var pipeName);
        var serverTask = Task.Run(async () =>
        {
            var ct = cts.Token;
            await server.WaitForConnectionAsync(ct);
            // An empty nonce is treated the same as a missing one.
            await SendAsync(server, "h", RpcKind.Event, "ipc.handshake",
                opening == "handshake without nonce" ? new { nonce = "" } : new { nonce = "n" }, ct);
            if (opening == "mismatched revision")
            {
                await SendAsync(server, "b", RpcKind.Event, "ipc.replay.begin", new { revision = 1 }, ct);
                await SendAsync(server, "e", RpcKind.Event, "ipc.replay.end", new { revision = 2 }, ct);
            }
            else if (opening == "frame before replay begin")
            {
                await SendAsync(server, "m", RpcKind.Event, "mode.changed", new { newMode = "Idle" }, ct);
            }

            // The client drops the connection after refusing it.
            Assert.Null(await ReceiveAsync(server, ct));
        });

        await using var client = new PipeClient(pipeName);
        // The exception is captured rather than asserted, so one line can check the expected type
        // per case.
        var failure = await Record.ExceptionAsync(() => client.ConnectAsync(StepTimeout, cts.Token));

        // IsType demands the exact type, so a subclass of InvalidDataException would fail.
        Assert.IsType(expected, failure);
        Assert.False(client.IsConnected);
        await serverTask.WaitAsync(cts.Token);
    }
}
