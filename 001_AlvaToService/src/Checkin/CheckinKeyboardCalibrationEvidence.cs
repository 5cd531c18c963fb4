/*
 * Carries keyboard calibration evidence as an immutable record whose JSON field names are fixed by
 * attributes.
 */
using System.Text.Json.Serialization;

namespace AlvaTo.Service.Checkin;

/// <summary>
/// Renaming a C# member leaves its serialized camelCase name unchanged; as a positional record,
/// equality compares all eleven values.
/// </summary>
public sealed record CheckinKeyboardCalibrationEvidence(
    [property: JsonPropertyName("intervalMs")] double IntervalMs,
    [property: JsonPropertyName("intervalZ")] double IntervalZ,
    [property: JsonPropertyName("intervalSampleCount")] int IntervalSampleCount,
    [property: JsonPropertyName("observedAt")] DateTimeOffset ObservedAt,
    [property: JsonPropertyName("referenceVersion")] int ReferenceVersion,
    [property: JsonPropertyName("referenceSampleCount")] int ReferenceSampleCount,
    [property: JsonPropertyName("calibratedAt")] DateTimeOffset CalibratedAt,
    [property: JsonPropertyName("algorithmId")] string AlgorithmId,
    [property: JsonPropertyName("policyVersion")] string PolicyVersion,
    [property: JsonPropertyName("referenceId")] string ReferenceId,
    [property: JsonPropertyName("runtimeVersion")] string RuntimeVersion);
