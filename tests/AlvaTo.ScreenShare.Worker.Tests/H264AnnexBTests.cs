using AlvaTo.ScreenShare.Worker.Encoding.MediaFoundation;

namespace AlvaTo.ScreenShare.Worker.Tests;

public class H264AnnexBTests
{
    /// <summary>
    /// The NAL unit type is the low five bits of the first byte: 7 SPS, 5 IDR, 1 non-IDR slice.
    /// </summary>
    private static readonly byte[] Sps = [0x67, 0x42, 0xC0, 0x1F];
    private static readonly byte[] Idr = [0x65, 0x88, 0x84, 0x00, 0x10];
    private static readonly byte[] NonIdr = [0x41, 0x9A, 0x02];

    /// <summary>
    /// Only the low byte of the four-byte length is set, so test units must stay under 256 bytes.
    /// </summary>
    private static byte[] LengthPrefixed(params byte[][] nals) =>
        nals.SelectMany(n => new byte[] { 0, 0, 0, (byte)n.Length }.Concat(n)).ToArray();

    private static byte[] AnnexB(params byte[][] nals) =>
        nals.SelectMany(n => new byte[] { 0, 0, 0, 1 }.Concat(n)).ToArray();

    [Fact]
    public void Length_prefixed_units_become_start_code_units_and_the_IDR_is_found()
    {
        var normalized = H264AnnexB.NormalizeToAnnexB(LengthPrefixed(Sps, Idr));

        Assert.Equal(AnnexB(Sps, Idr), normalized);
        Assert.True(H264AnnexB.ContainsIdrNalUnit(normalized));

        // A first unit of 256-511 bytes gives a prefix 00 00 01 xx that looks like a start code.
        var large = new byte[300];
        large[0] = 0x65;
        // 300 is 0x12C, so its length prefix is 0, 0, 1, 44.
        byte[] prefixed = [0, 0, 1, 44, .. large];
        Assert.Equal([0, 0, 0, 1, .. large], H264AnnexB.NormalizeToAnnexB(prefixed));
    }

    [Fact]
    public void Annex_B_input_is_kept_and_a_P_frame_is_not_an_IDR()
    {
        var annexB = AnnexB(NonIdr);

        // Input already in start-code form comes back as the same array, not a copy.
        Assert.Same(annexB, H264AnnexB.NormalizeToAnnexB(annexB));
        Assert.False(H264AnnexB.ContainsIdrNalUnit(annexB));
        // A three-byte start code counts as well.
        Assert.True(H264AnnexB.ContainsIdrNalUnit([0, 0, 1, .. Idr]));
    }

    [Fact]
    public void Data_whose_lengths_do_not_add_up_is_returned_unchanged()
    {
        // The prefix declares 9 bytes but only 2 follow.
        byte[] broken = [0, 0, 0, 9, 0x65, 0x88];

        Assert.Same(broken, H264AnnexB.NormalizeToAnnexB(broken));
    }
}
