using AlvaTo.Common.Checkin;

namespace AlvaTo.Student.UI.Checkin;

/// <summary>
/// Saved check-in progress of one session, client and input device: the step reached (as a step
/// id such as "typing" or "done") and the metrics measured so far.
/// </summary>
public sealed record CheckinProgressSnapshot(
    string SessionId,
    string ClientId,
    string DeviceId,
    string Version,
    string Step,
    bool Completed,
    bool PhotoAccepted,
    DateTimeOffset CalibratedAt,
    IReadOnlyList<CheckinCalibrationMetric> Metrics);
