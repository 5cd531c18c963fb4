using AlvaTo.SignalRuntime.Core;

namespace AlvaTo.SignalRuntime.Sensors.Tier1;

/// <summary>
/// A remote-control signal: its <paramref name="Kind"/> and a short human-readable
/// <paramref name="Details"/> text (for example the program that was found).
/// </summary>
public sealed record RemoteControlDetectedRawEvent(
    DateTimeOffset Timestamp,
    RemoteControlKind Kind,
    string Details) : RawEvent(Timestamp);
