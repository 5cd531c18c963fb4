using AlvaTo.Common.Ipc;

namespace AlvaTo.Service.Ipc;

/// <summary>
/// Measures the student's neutral head pose: frontal head-pose samples taken after the start are
/// collected until <see cref="HeadNeutralCalibrationPolicy.TargetSampleCount"/> is reached, and the
/// result is their mean yaw and pitch with the observed range. The first final outcome sticks;
/// later calls report it again. Not thread-safe: the caller serialises calls.
/// </summary>
public sealed class HeadNeutralCalibration
{
    private readonly DateTimeOffset _startedAt;
    private readonly List<(double Yaw, double Pitch)> _samples = [];
    private DateTimeOffset? _lastPoseAt;
    private bool _lastPoseTurned;
    private HeadNeutralCalibrationStatus? _final;

    public HeadNeutralCalibration(DateTimeOffset startedAt)
    {
        _startedAt = startedAt;
    }

    /// <summary>
    /// Adds one head pose. Poses taken before the start, out of order, non-finite or turned away
    /// are not counted; a turned pose switches the guidance to Turned.
    /// </summary>
    public HeadNeutralCalibrationStatus Observe(double yawDegrees, double pitchDegrees, DateTimeOffset sampledAt, DateTimeOffset now)
    {
        if (_final is not null)
            return _final;
        if (sampledAt >= _startedAt && sampledAt <= now && (_lastPoseAt is null || sampledAt > _lastPoseAt)
            && double.IsFinite(yawDegrees) && double.IsFinite(pitchDegrees))
        {
            _lastPoseAt = sampledAt;
            _lastPoseTurned = Math.Abs(yawDegrees) > HeadNeutralCalibrationPolicy.MaximumFrontalDegrees
                              || Math.Abs(pitchDegrees) > HeadNeutralCalibrationPolicy.MaximumFrontalDegrees;
            if (!_lastPoseTurned)
                _samples.Add((yawDegrees, pitchDegrees));
        }
        return Evaluate(now);
    }

    /// <summary>Reports the state at <paramref name="now"/>, ending the measurement on target or timeout.</summary>
    public HeadNeutralCalibrationStatus Evaluate(DateTimeOffset now)
    {
        if (_final is not null)
            return _final;
        if (_samples.Count >= HeadNeutralCalibrationPolicy.TargetSampleCount)
            return _final = Status(HeadNeutralOutcome.TargetReached, HeadNeutralGuidance.Collecting, BuildResult());
        if (now - _startedAt >= HeadNeutralCalibrationPolicy.Timeout)
            return _final = Status(HeadNeutralOutcome.Timeout, Guidance(now), null);
        return Status(HeadNeutralOutcome.InProgress, Guidance(now), null);
    }

    /// <summary>Ends a running measurement without a result; a finished one keeps its outcome.</summary>
    public HeadNeutralCalibrationStatus Abort()
        => _final ??= Status(HeadNeutralOutcome.Aborted, _lastPoseTurned ? HeadNeutralGuidance.Turned : HeadNeutralGuidance.FaceMissing, null);

    private HeadNeutralGuidance Guidance(DateTimeOffset now)
    {
        if (_lastPoseAt is not { } last || now - last >= HeadNeutralCalibrationPolicy.FaceMissingAfter)
            return HeadNeutralGuidance.FaceMissing;
        return _lastPoseTurned ? HeadNeutralGuidance.Turned : HeadNeutralGuidance.Collecting;
    }

    private HeadNeutralCalibrationStatus Status(
        HeadNeutralOutcome outcome, HeadNeutralGuidance guidance, HeadNeutralCalibrationValues? result)
        => new(outcome, guidance, _samples.Count, HeadNeutralCalibrationPolicy.TargetSampleCount, result);

    private HeadNeutralCalibrationValues BuildResult() => new(
        _samples.Average(s => s.Yaw),
        _samples.Average(s => s.Pitch),
        _samples.Min(s => s.Yaw),
        _samples.Max(s => s.Yaw),
        _samples.Min(s => s.Pitch),
        _samples.Max(s => s.Pitch),
        _samples.Count);
}
