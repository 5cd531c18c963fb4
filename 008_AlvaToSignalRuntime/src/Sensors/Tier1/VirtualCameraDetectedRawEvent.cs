using AlvaTo.SignalRuntime.Core;

namespace AlvaTo.SignalRuntime.Sensors.Tier1;

/// <summary>
/// A camera device whose name matched a known virtual-camera pattern;
/// <paramref name="MatchedPattern"/> is the pattern that matched.
/// </summary>
public sealed record VirtualCameraDetectedRawEvent(
    DateTimeOffset Timestamp,
    string DeviceName,
    string DeviceId,
    string MatchedPattern) : RawEvent(Timestamp);
