using AlvaTo.SignalRuntime.Core;

namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>
/// Spectrum summary of one audio chunk: RMS on the 0..255 byte scale of a browser analyser, and
/// the share of energy inside the speech band (about 300–3400 Hz), from 0 to 1.
/// </summary>
public sealed record AudioSpectrumRawEvent(DateTimeOffset Timestamp, double ByteRms, double SpeechBandRatio) : RawEvent(Timestamp);
