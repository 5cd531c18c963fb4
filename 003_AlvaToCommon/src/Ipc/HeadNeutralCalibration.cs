using System.Text.Json.Serialization;

namespace AlvaTo.Common.Ipc;

/// <summary>Calibrated head-pose values JSON-serialized over the Service pipe.</summary>
public sealed record HeadNeutralCalibrationValues(
    [property: JsonRequired] double NeutralYawDegrees,
    [property: JsonRequired] double NeutralPitchDegrees,
    [property: JsonRequired] double MinYawDegrees,
    [property: JsonRequired] double MaxYawDegrees,
    [property: JsonRequired] double MinPitchDegrees,
    [property: JsonRequired] double MaxPitchDegrees,
    [property: JsonRequired] int SampleCount);

/// <summary>Observable neutral-pose calibration state; Result is null until a terminal outcome.</summary>
public sealed record HeadNeutralCalibrationSnapshot(
    [property: JsonRequired] string Outcome,
    [property: JsonRequired] string Guidance,
    [property: JsonRequired] int SampleCount,
    [property: JsonRequired] int TargetSampleCount,
    HeadNeutralCalibrationValues? Result);
