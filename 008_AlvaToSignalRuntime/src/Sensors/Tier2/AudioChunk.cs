namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>One chunk of mono 16-bit PCM at the given sample rate.</summary>
public sealed record AudioChunk(short[] Pcm16, int SampleRate);
