using AlvaTo.SignalRuntime.Core;

namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>Faces found in one camera frame.</summary>
public sealed record PresenceCheckEvent(DateTimeOffset Timestamp, int FaceCount) : RawEvent(Timestamp)
{
    /// <summary>At least one face is in the frame.</summary>
    public bool HasFace => FaceCount > 0;
}
