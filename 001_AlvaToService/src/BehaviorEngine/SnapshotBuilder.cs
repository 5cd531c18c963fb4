using AlvaTo.BehaviorAnalysis;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier2;

namespace AlvaTo.Service.BehaviorEngine;

/// <summary>
/// Folds one tick's raw sensor events into a <see cref="BehaviorSnapshot"/>. Readings carry over
/// from the baseline; the evidence records when each modality was last observed, so a reading
/// that is no longer refreshed ages out of <see cref="BehaviorSnapshot.Available"/>.
/// </summary>
internal static class SnapshotBuilder
{
    /// <summary>
    /// RMS above which a chunk counts as voiced; the same default level as
    /// <c>NativeProctoringVoicePolicy</c> uses without calibration.
    /// </summary>
    public const double VoiceRmsThreshold = 0.06;

    /// <summary>A snapshot with nothing observed: its empty evidence makes every modality unavailable.</summary>
    public static BehaviorSnapshot InitialBaseline(DateTimeOffset now) =>
        new(now, 0d, 0d, 0d, 0, false, false, false, false, false, false, 0)
        {
            Evidence = new BehaviorEvidence(),
        };

    /// <summary>
    /// Applies the batch in time order on top of <paramref name="baseline"/> and stamps the result
    /// with <paramref name="now"/>. Events of other kinds, and non-finite readings, are ignored.
    /// </summary>
    public static BehaviorSnapshot Build(DateTimeOffset now, IEnumerable<RawEvent> batch, BehaviorSnapshot baseline)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(baseline);
        var snapshot = baseline with { Timestamp = now };
        var evidence = baseline.Evidence ?? new BehaviorEvidence();
        foreach (var evt in batch.OrderBy(e => e.Timestamp))
        {
            switch (evt)
            {
                case HeadPoseRawEvent headPose when double.IsFinite(headPose.PitchDeg):
                    snapshot = snapshot with { HeadPitchDeg = headPose.PitchDeg };
                    evidence = evidence with { HeadPoseAt = headPose.Timestamp };
                    break;
                case PresenceCheckEvent presence when presence.FaceCount >= 0:
                    snapshot = snapshot with { FaceCount = presence.FaceCount, InFrame = presence.HasFace };
                    evidence = evidence with { PresenceAt = presence.Timestamp };
                    break;
                case VoiceActivityRawEvent voice when double.IsFinite(voice.Rms):
                    snapshot = snapshot with { VoiceActive = voice.Rms > VoiceRmsThreshold };
                    evidence = evidence with { VoiceAt = voice.Timestamp };
                    break;
            }
        }

        return snapshot with { Evidence = evidence };
    }
}
