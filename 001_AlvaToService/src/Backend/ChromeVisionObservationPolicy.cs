using AlvaTo.Common.Ipc;
using AlvaTo.SignalRuntime.Sensors.Tier2;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Turns per-frame vision metrics from the browser analyser into camera observations. Each valid
/// frame becomes a presence sample and, with exactly one face, a head-pose sample in degrees; both
/// go through the same camera and episode policies as native camera samples.
/// </summary>
public sealed class ChromeVisionObservationPolicy
{
    /// <summary>Frames one second old, or a second or more apart, break continuity.</summary>
    private static readonly TimeSpan Freshness = TimeSpan.FromSeconds(1);

    /// <summary>Angle from which a head turn counts towards the extreme-pose episodes.</summary>
    private const double QualifiedDegrees = 22;

    private readonly NativeProctoringCameraPolicy _camera = new();
    private readonly NativeProctoringCameraEpisodePolicy _episodes = new(false);
    private DateTimeOffset? _last;
    private long _observations, _invalid, _stale, _duplicate, _gapResets, _valid, _noFace, _face,
        _yawQualified, _pitchQualified, _emitted, _multipleFace, _faceMissing, _headYaw, _headPitch;

    public ChromeVisionObservationDiagnostics GetDiagnostics() => new(
        _observations, _invalid, _stale, _duplicate, _gapResets, _valid, _noFace, _face,
        _yawQualified, _pitchQualified, _emitted, _multipleFace, _faceMissing, _headYaw, _headPitch);

    /// <summary>
    /// Observes one frame taken at <paramref name="timestamp"/>. Invalid, future or stale frames
    /// clear all evidence; duplicates and older frames are skipped.
    /// </summary>
    public IReadOnlyList<NativeProctoringSensorObservation> Observe(
        ProctoringVisionMetrics metrics,
        DateTimeOffset timestamp,
        DateTimeOffset now)
    {
        _observations++;
        if (metrics is null || !metrics.IsValid)
        {
            _invalid++; ResetEvidence(); return [];
        }
        if (timestamp > now || now - timestamp >= Freshness)
        {
            _stale++; ResetEvidence(); return [];
        }
        if (_last is { } last && timestamp <= last)
        {
            _duplicate++; return [];
        }
        if (_last is { } previous && timestamp - previous >= Freshness)
        {
            _gapResets++; ResetEvidence();
        }
        _last = timestamp;
        _valid++;
        if (metrics.FaceCount == 0) _noFace++; else _face++;

        var output = new List<NativeProctoringSensorObservation>();
        var (presence, pose) = Samples(metrics, timestamp);
        Collect(_camera.Observe(presence, now), output);
        output.AddRange(_episodes.Observe(presence, now));
        if (pose is not null)
        {
            if (Math.Abs(pose.YawDeg) >= QualifiedDegrees) _yawQualified++;
            if (Math.Abs(pose.PitchDeg) >= QualifiedDegrees) _pitchQualified++;
            Collect(_camera.Observe(pose, now), output);
            output.AddRange(_episodes.Observe(pose, now));
        }

        foreach (var observation in output) Count(observation.Type);
        return output;
    }

    /// <summary>
    /// The presence sample of a valid frame taken at <paramref name="timestamp"/> and, with exactly
    /// one face, its head pose in degrees.
    /// </summary>
    public static (PresenceCheckEvent Presence, HeadPoseRawEvent? Pose) Samples(ProctoringVisionMetrics metrics, DateTimeOffset timestamp)
    {
        // Valid metrics with faces always carry yaw and pitch, in radians.
        var pose = metrics.FaceCount == 1 && metrics.HeadYaw is { } yaw && metrics.HeadPitch is { } pitch
            ? new HeadPoseRawEvent(timestamp, yaw * 180 / Math.PI, pitch * 180 / Math.PI)
            : null;
        return (new PresenceCheckEvent(timestamp, metrics.FaceCount), pose);
    }

    /// <summary>Clears all evidence and episode state; the counters are kept.</summary>
    public void Reset() => ResetEvidence();

    private void ResetEvidence()
    {
        _last = null;
        _camera.Reset();
        _episodes.Reset();
    }

    private static void Collect(NativeProctoringSensorObservation? observation, List<NativeProctoringSensorObservation> output)
    {
        if (observation is not null) output.Add(observation);
    }

    /// <summary>
    /// Sorts a report into one diagnostic bucket by its type name: multiple faces, face loss,
    /// pitch (up/down) or, for every other head report, yaw.
    /// </summary>
    private void Count(string type)
    {
        _emitted++;
        if (type == "MULTIPLE_FACES") _multipleFace++;
        else if (type.Contains("FACE", StringComparison.Ordinal) || type.Contains("face", StringComparison.Ordinal) ||
                 type.Contains("absence", StringComparison.Ordinal)) _faceMissing++;
        else if (type.Contains("PITCH", StringComparison.Ordinal) || type.Contains("pitch", StringComparison.Ordinal) ||
                 type.Contains("down", StringComparison.Ordinal) || type.Contains("_up", StringComparison.Ordinal)) _headPitch++;
        else _headYaw++;
    }
}
