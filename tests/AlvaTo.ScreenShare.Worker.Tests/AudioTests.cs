using AlvaTo.ScreenShare.Worker.Audio;
using AlvaTo.ScreenShare.Worker.Audio.Opus;

namespace AlvaTo.ScreenShare.Worker.Tests;

public class AudioTests
{
    [Fact]
    public void ConvertToMono48k_turns_a_44k1_stereo_float_tone_into_48k_mono_of_the_same_level()
    {
        // 10 ms of a 1 kHz tone at half scale, 44.1 kHz stereo float32 with both channels equal.
        const int frames = 441;
        var floats = new float[frames * 2];
        for (var i = 0; i < frames; i++)
        {
            floats[i * 2] = floats[i * 2 + 1] = 0.5f * MathF.Sin(2 * MathF.PI * 1000 * i / 44100f);
        }
        var bytes = new byte[floats.Length * 4];
        Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);

        var mono = PcmConverter.ConvertToMono48k(bytes, bitsPerSample: 32, channels: 2, sampleRate: 44100);

        Assert.Equal(480, mono.Length);
        Assert.InRange(mono.Max(s => (int)s), 16000, 16384);
        Assert.InRange(mono.Min(s => (int)s), -16384, -16000);
        // A quarter period (12 samples at 48 kHz) after zero the tone is at its peak.
        Assert.InRange((int)mono[12], 16000, 16384);
    }

    [Fact]
    public void ConvertToMono48k_rejects_unsupported_layouts()
    {
        Assert.Throws<NotSupportedException>(() => PcmConverter.ConvertToMono48k(new byte[12], 16, 3, 48000));
        Assert.Throws<NotSupportedException>(() => PcmConverter.ConvertToMono48k(new byte[12], 24, 1, 48000));
    }

    [Fact]
    public void Packetizer_emits_10ms_stereo_packets_and_keeps_the_remainder()
    {
        var packets = new List<short[]>();
        var packetizer = new Pcm10MsPacketizer(packet => packets.Add(packet.ToArray()));
        var tone = Enumerable.Range(0, 1000).Select(i => (short)(i * 10)).ToArray();

        packetizer.Push(tone);

        Assert.Equal(2, packets.Count);
        Assert.All(packets, p => Assert.Equal(960, p.Length));
        // Each mono sample is duplicated into left and right.
        Assert.Equal(new short[] { 4790, 4790 }, packets[0][958..960]);
        Assert.Equal(new short[] { 4800, 4800 }, packets[1][0..2]);

        // The 40 buffered frames plus 440 more complete the third packet.
        packetizer.Push(new short[440]);
        Assert.Equal(3, packets.Count);
        Assert.Equal(9600, packets[2][0]);
    }
}
