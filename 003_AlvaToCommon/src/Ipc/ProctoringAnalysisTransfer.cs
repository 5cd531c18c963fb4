/*
 * Immutable records exchanged between processes for frame analysis: a raw RGB frame with its
 * dimensions, a reply that may carry a frame, and a completion that pairs an identifier with
 * vision metrics. ProctoringVisionMetrics.IsValid checks that reported metrics are consistent with
 * the face count. The file also holds RPC method-name constants and reply records for the QA
 * emergency-exit and recovery calls.
 */
namespace AlvaTo.Common.Ipc;

/// <summary>Raw RGB frame transfer for analysis.</summary>
public sealed record ProctoringAnalysisFrame(
    string Ticket,
    string Epoch,
    int Width,
    int Height,
    byte[] Rgb);

/// <summary>Analysis reply, optionally carrying a frame.</summary>
public sealed record ProctoringAnalysisReply(bool Active, ProctoringAnalysisFrame? Frame);

/// <summary>Metrics reported for an analysis ticket.</summary>
public sealed record ProctoringAnalysisCompletion(
    string Ticket,
    ProctoringVisionMetrics Metrics);

/// <summary>Vision metrics for a frame.</summary>
public sealed record ProctoringVisionMetrics(
    int FaceCount,
    double? HeadPitch = null,
    double? HeadYaw = null,
    double? HeadRoll = null,
    double? HeadDeviation = null,
    double? GazeDeviation = null,
    double? BlinksPerMinute = null)
{
    public bool IsValid
    {
        get
        {
            // With no face, every measurement must be absent; any value present makes the metrics
            // invalid.
            if (FaceCount == 0)
            {
                return HeadPitch is null &&
                       HeadYaw is null &&
                       HeadRoll is null &&
                       HeadDeviation is null &&
                       GazeDeviation is null &&
                       BlinksPerMinute is null;
            }

            // One or two faces require every measurement to be present and within its bounds, so a
            // missing value fails. For example, FaceCount 1, angles 0.1, HeadDeviation 0.2,
            // GazeDeviation 0.5 and BlinksPerMinute 20 pass; GazeDeviation 0.8 fails; FaceCount 3
            // always fails.
            return FaceCount is 1 or 2 &&
                   InRange(HeadPitch, -Math.PI, Math.PI) &&
                   InRange(HeadYaw, -Math.PI, Math.PI) &&
                   InRange(HeadRoll, -Math.PI, Math.PI) &&
                   InRange(HeadDeviation, 0, 2 * Math.PI) &&
                   InRange(GazeDeviation, 0, 0.7) &&
                   InRange(BlinksPerMinute, 0, 600);
        }
    }

    private static bool InRange(
        double? value,
        double min,
        double max)
    {
        // Null fails the pattern match and NaN or infinity fails IsFinite, so both count as out of
        // range; the bounds are inclusive.
        return value is { } finite &&
               double.IsFinite(finite) &&
               finite >= min &&
               finite <= max;
    }
}

/// <summary>Test-only emergency-exit ability.</summary>
public static class QaEmergencyExit
{
    /// <summary>
    /// Method names matched against the Method field of RPC envelopes.
    /// </summary>
    public const string Method = "qa.emergency-exit";

    public const string PrepareMethod = "qa.recovery.prepare";

    public const string RestartMethod = "qa.recovery.restart";

    public const string EnvironmentVariable = "ALVATO_QA_EMERGENCY_EXIT";

    public static bool IsEnabled(string runtimeFlag)
    {
        return false;
    }
}

public sealed record QaEmergencyExitResponse(bool Ok);

/// <summary>Readiness reply for QA recovery preparation.</summary>
public sealed record QaRecoveryPreparation(bool Ready);
