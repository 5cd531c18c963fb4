using AlvaTo.Common.Ipc;

namespace AlvaTo.Service.Ipc;

/// <summary>
/// One evaluation of a head-neutral measurement. Result is set only when the target sample count
/// was reached; a timeout or abort ends without a result.
/// </summary>
public sealed record HeadNeutralCalibrationStatus(
    HeadNeutralOutcome Outcome,
    HeadNeutralGuidance Guidance,
    int SampleCount,
    int TargetSampleCount,
    HeadNeutralCalibrationValues? Result);
