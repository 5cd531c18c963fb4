/*
 * One block of raw PCM bytes, with its format and the time it was captured.
 */
namespace AlvaTo.ScreenShare.Worker.Audio;

public sealed record PcmFrame(
    ReadOnlyMemory<byte> Samples,
    int SampleRate,
    int Channels,
    int BitsPerSample,
    TimeSpan Timestamp);
