using System.Buffers.Binary;

namespace AlvaTo.ScreenShare.Worker.Encoding.MediaFoundation;

/// <summary>
/// H.264 bitstream helpers: turns length-prefixed (AVCC, 4-byte big-endian lengths) output into
/// Annex B start-code form and finds IDR slices.
/// </summary>
public static class H264AnnexB
{
    /// <summary>NAL unit type of an IDR slice.</summary>
    private const int IdrNalType = 5;

    /// <summary>
    /// Returns Annex B data unchanged. Data that parses whole as 4-byte length-prefixed NAL units is
    /// rewritten with a 00 00 00 01 start code before each unit; anything else is returned as is.
    /// The length parse comes first: a first length of 1 or 256..511 begins like a start code.
    /// </summary>
    public static byte[] NormalizeToAnnexB(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // The length-prefixed layout has the same size as the Annex B one: each 4-byte length
        // becomes a 4-byte start code. A length that runs past the end means it was not AVCC.
        // The lengths are checked before anything is copied, so Annex B input costs no copy.
        var pos = 0;
        while (pos + 4 <= data.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos, 4));
            if (length <= 0 || length > data.Length - pos - 4)
            {
                return data;
            }
            pos += 4 + length;
        }

        if (pos != data.Length || pos == 0)
        {
            return data;
        }

        var output = (byte[])data.Clone();
        for (pos = 0; pos < output.Length; pos += 4 + BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos, 4)))
        {
            output[pos] = 0;
            output[pos + 1] = 0;
            output[pos + 2] = 0;
            output[pos + 3] = 1;
        }

        return output;
    }

    /// <summary>True when an Annex B stream holds a NAL unit of type 5 (IDR slice).</summary>
    public static bool ContainsIdrNalUnit(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        for (var pos = 0; pos < data.Length; pos++)
        {
            var startCode = StartCodeLength(data, pos);
            if (startCode == 0)
            {
                continue;
            }

            var header = pos + startCode;
            if (header < data.Length && (data[header] & 0x1F) == IdrNalType)
            {
                return true;
            }
            pos = header - 1;
        }

        return false;
    }

    /// <summary>3 or 4 when a start code begins at <paramref name="pos"/>, otherwise 0.</summary>
    private static int StartCodeLength(byte[] data, int pos)
    {
        if (pos + 3 <= data.Length && data[pos] == 0 && data[pos + 1] == 0)
        {
            if (data[pos + 2] == 1) return 3;
            if (pos + 4 <= data.Length && data[pos + 2] == 0 && data[pos + 3] == 1) return 4;
        }
        return 0;
    }
}
