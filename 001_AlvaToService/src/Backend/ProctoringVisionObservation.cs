using AlvaTo.Common.Ipc;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Vision metrics computed for one camera frame, with the time the frame was taken and the scope
/// it was issued under.
/// </summary>
public sealed record ProctoringVisionObservation(
    ProctoringVisionMetrics Metrics,
    DateTimeOffset Timestamp,
    NativeObservationScope Scope);
