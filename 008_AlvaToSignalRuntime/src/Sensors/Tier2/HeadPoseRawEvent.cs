using AlvaTo.SignalRuntime.Core;

namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>Head orientation from the camera: positive yaw is rightward, positive pitch downward.</summary>
public sealed record HeadPoseRawEvent(DateTimeOffset Timestamp, double YawDeg, double PitchDeg) : RawEvent(Timestamp);
