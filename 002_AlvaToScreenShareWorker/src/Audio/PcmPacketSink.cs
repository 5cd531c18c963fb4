/*
 * Receives a span of samples that must be copied to outlive the call.
 */
namespace AlvaTo.ScreenShare.Worker.Audio;

public delegate void PcmPacketSink(ReadOnlySpan<short> stereo48k);
