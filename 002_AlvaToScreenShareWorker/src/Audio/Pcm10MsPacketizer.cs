/*
 * Packs mono 16-bit samples into stereo packets of 480 frames (10 ms at 48 kHz), copying each
 * sample into both channels and passing the full buffer to the sink.
 */
namespace AlvaTo.ScreenShare.Worker.Audio;

public sealed class Pcm10MsPacketizer
{
    private readonly PcmPacketSink _sink;
    private readonly short[] _stereo;
    private int _bufferedFrames;

    public Pcm10MsPacketizer(PcmPacketSink sink)
    {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _stereo = new short[960];
    }

    public void Push(ReadOnlySpan<short> mono48k)
    {
        foreach (var sample in mono48k)
        {
            _stereo[_bufferedFrames * 2] = sample;
            _stereo[(_bufferedFrames * 2) + 1] = sample;
            if (++_bufferedFrames != 480) continue;
            _bufferedFrames = 0;
            // The same 960-element array goes to the sink every time, so the sink must use or copy
            // it before the next sample overwrites it. A partial packet stays buffered across Push
            // calls.
            _sink(_stereo);
        }
    }
}
