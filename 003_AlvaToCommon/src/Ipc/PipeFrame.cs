/*
 * Sends and receives byte payloads over a stream with their boundaries kept. WriteAsync writes a
 * 4-byte big-endian length, then the payload, then flushes. ReadAsync reads that header, checks
 * the length against MaxFrameBytes and then reads exactly that many bytes. The limit is shared, so
 * oversized frames are refused before writing or allocating.
 */
using System.Buffers.Binary;

namespace AlvaTo.Common.Ipc;

/// <summary>
/// Length-prefixed frames for named pipes: a 4-byte big-endian length followed by the payload.
/// </summary>
public static class PipeFrame
{
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes, enforced by both writer and reader.
    /// </summary>
    public const int MaxFrameBytes = 4 * 1024 * 1024;

    public static async Task WriteAsync(Stream stream, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (payload.Length > MaxFrameBytes)
        {
            throw new InvalidOperationException("Frame too large.");
        }

        var header = new byte[4];
        // For example, a 300-byte payload gets the header bytes 00 00 01 2C.
        BinaryPrimitives.WriteInt32BigEndian(header, payload.Length);
        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        await stream.WriteAsync(payload, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Reads one payload, or null if the stream closed cleanly before a frame began.</summary>
    public static async Task<byte[]?> ReadAsync(Stream stream, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var header = new byte[4];
        // With throwOnEndOfStream false, a close before any byte arrives returns 0 and is told
        // apart from a partial header.
        var read = await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        if (read == 0)
        {
            return null;
        }

        if (read < 4)
        {
            throw new EndOfStreamException("Incomplete frame header.");
        }

        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        // A header whose top bit is set, such as FF FF FF FF, decodes as negative (-1) and is
        // rejected here.
        if (length < 0 || length > MaxFrameBytes)
        {
            throw new InvalidOperationException("Invalid frame length.");
        }

        var payload = new byte[length];
        // A length of zero yields an empty array; a stream ending mid-payload makes this call
        // throw EndOfStreamException.
        await stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);

        return payload;
    }
}
