namespace AlvaTo.Service.Checkin;

/// <summary>
/// Outcome of <see cref="CheckinCalibrationStore.TryApply"/>. Status is "applied" or
/// "already_applied" when accepted, otherwise the refusal reason such as "session_mismatch".
/// Channels lists the channels the stored calibration covers, and is empty on refusal.
/// </summary>
public sealed record CheckinCalibrationApplyResult(
    bool Accepted,
    string Status,
    IReadOnlyList<string> Channels);
