using System.Text.Json;

namespace AlvaTo.Common.Checkin;

/// <summary>
/// Permission flags that the student granted in the check-in, with the consent generation the
/// client saw when it granted them.
/// </summary>
public sealed record ProctoringPermissionEvidence(
    bool CameraAnalysis,
    bool MicAnalysis,
    bool BehaviorReporting,
    bool CameraStream,
    bool MicStream,
    long ConsentGeneration)
{
    /// <summary>
    /// Reads the "proctoringPermissions" block; null when it is not an object, a flag is not a
    /// boolean, or the consent generation is not a whole number of at least 0.
    /// </summary>
    public static ProctoringPermissionEvidence? Read(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) return null;
        if (!Flag(payload, "cameraAnalysis", out var cameraAnalysis)
            || !Flag(payload, "micAnalysis", out var micAnalysis)
            || !Flag(payload, "behaviorReporting", out var behaviorReporting)
            || !Flag(payload, "cameraStream", out var cameraStream)
            || !Flag(payload, "micStream", out var micStream)
            || !payload.TryGetProperty("consentGeneration", out var generation)
            || generation.ValueKind != JsonValueKind.Number
            || !generation.TryGetInt64(out var consentGeneration)
            || consentGeneration < 0)
        {
            return null;
        }

        return new ProctoringPermissionEvidence(
            cameraAnalysis, micAnalysis, behaviorReporting, cameraStream, micStream, consentGeneration);
    }

    private static bool Flag(JsonElement payload, string name, out bool value)
    {
        value = false;
        if (!payload.TryGetProperty(name, out var element)
            || element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return false;
        }

        value = element.GetBoolean();
        return true;
    }
}
