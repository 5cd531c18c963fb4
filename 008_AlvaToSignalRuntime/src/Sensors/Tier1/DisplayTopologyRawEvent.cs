using AlvaTo.SignalRuntime.Core;

namespace AlvaTo.SignalRuntime.Sensors.Tier1;

/// <summary>The display layout changed; <paramref name="MonitorCount"/> is the number of active displays.</summary>
public sealed record DisplayTopologyRawEvent(DateTimeOffset Timestamp, int MonitorCount) : RawEvent(Timestamp);
