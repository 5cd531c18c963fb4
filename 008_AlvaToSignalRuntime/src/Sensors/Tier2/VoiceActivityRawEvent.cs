using AlvaTo.SignalRuntime.Core;

namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>Microphone loudness over one audio chunk, as RMS of samples in [-1, 1].</summary>
public sealed record VoiceActivityRawEvent(DateTimeOffset Timestamp, double Rms) : RawEvent(Timestamp);
