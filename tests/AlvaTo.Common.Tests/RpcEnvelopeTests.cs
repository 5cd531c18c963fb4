using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using AlvaTo.Common.Ipc;

namespace AlvaTo.Common.Tests;

public sealed class RpcEnvelopeTests
{
    private sealed record ModeParams(string NewMode, int Revision);

    [Fact]
    public async Task Envelope_survives_a_frame_round_trip()
    {
        // WithParams on the id string builds the envelope with the kind, method and params.
        var sent = "id-1".WithParams(RpcKind.Event, "mode.changed", new ModeParams("Proctoring", 3));
        using var stream = new MemoryStream();

        await PipeFrame.WriteAsync(stream, sent.ToUtf8Bytes(), CancellationToken.None);
        stream.Position = 0;
        var frame = await PipeFrame.ReadAsync(stream, CancellationToken.None);
        var received = RpcEnvelopeExtensions.FromUtf8Bytes(frame!);

        Assert.Equal(("id-1", "event", "mode.changed"), (received.Id, received.Kind, received.Method));
        // Parameters go out camel-cased and come back as the same values.
        Assert.Equal("Proctoring", received.Params.GetProperty("newMode").GetString());
        Assert.Equal(new ModeParams("Proctoring", 3),
            received.UnpackParams<ModeParams>(RpcEnvelopeExtensions.CamelCaseOptions));
        // A clean end between frames reads as null.
        Assert.Null(await PipeFrame.ReadAsync(stream, CancellationToken.None));
    }

    [Fact]
    public async Task Malformed_frames_are_errors()
    {
        var negative = new byte[4];
        // The 4-byte length header is big-endian. A negative length is refused as
        // InvalidOperationException, not read as a short frame.
        BinaryPrimitives.WriteInt32BigEndian(negative, -1);
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => PipeFrame.ReadAsync(new MemoryStream(negative), CancellationToken.None));
        // A header cut off after two bytes is EndOfStreamException, unlike a clean end before any
        // header, which reads as null.
        await Assert.ThrowsAsync<EndOfStreamException>(
            () => PipeFrame.ReadAsync(new MemoryStream(new byte[] { 0, 0 }), CancellationToken.None));
        // Header promises 10 bytes, only 3 follow.
        await Assert.ThrowsAsync<EndOfStreamException>(
            () => PipeFrame.ReadAsync(new MemoryStream(new byte[] { 0, 0, 0, 10, 1, 2, 3 }), CancellationToken.None));
        // The size cap holds on writing too: one byte over MaxFrameBytes is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => PipeFrame.WriteAsync(new MemoryStream(), new byte[PipeFrame.MaxFrameBytes + 1], CancellationToken.None));
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("{\"id\":\"1\",\"kind\":\"command\"}")]
    public void FromUtf8Bytes_throws_JsonException_on_anything_but_an_envelope(string text)
    {
        Assert.Throws<JsonException>(() => RpcEnvelopeExtensions.FromUtf8Bytes(Encoding.UTF8.GetBytes(text)));
    }

    [Fact]
    public void UnpackParams_gives_default_when_params_are_absent()
    {
        var envelope = RpcEnvelopeExtensions.FromUtf8Bytes("{\"id\":\"1\",\"kind\":\"event\",\"method\":\"m\"}"u8);

        // Missing params unpack to the default, which is null for this record type.
        Assert.Null(envelope.UnpackParams<ModeParams>(RpcEnvelopeExtensions.CamelCaseOptions));
    }
}
