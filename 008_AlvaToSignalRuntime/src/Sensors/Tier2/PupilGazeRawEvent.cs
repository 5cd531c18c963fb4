using AlvaTo.SignalRuntime.Core;

namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>
/// Pupil centre from the camera, averaged over both eyes, as a fraction of the eye box: 0..1 from
/// left to right and from top to bottom.
/// </summary>
public sealed record PupilGazeRawEvent(DateTimeOffset Timestamp, double PupilX, double PupilY) : RawEvent(Timestamp);
