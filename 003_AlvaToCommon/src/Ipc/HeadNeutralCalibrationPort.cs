namespace AlvaTo.Common.Ipc;

/// <summary>
/// Wire contract for the native head-neutral calibration pipeline stage.
/// </summary>
public static class HeadNeutralCalibrationWire
{
    /// <summary>Terminal outcomes.</summary>
    public const string OutcomeInProgress = "in_progress";
    /// <summary>
    /// Only this value and the two below end a session; in_progress also appears in snapshots.
    /// </summary>
    public const string OutcomeTargetReached = "target_reached";
    public const string OutcomeTimeout = "timeout";
    public const string OutcomeAborted = "aborted";

    /// <summary>Guidance values allowed on the wire.</summary>
    public const string GuidanceFaceMissing = "face_missing";
    /// <summary>
    /// Guidance strings are a closed set; values outside these three are not listed for the wire.
    /// </summary>
    public const string GuidanceTurned = "turned";
    public const string GuidanceCollecting = "collecting";

    /// <summary>Structured error codes.</summary>
    public const string ErrorCameraConsentRequired = "camera_consent_required";
    /// <summary>
    /// Error codes are snake_case, and this one carries a head_neutral prefix while the consent
    /// code does not.
    /// </summary>
    public const string ErrorInactive = "head_neutral_inactive";
}

/// <summary>
/// Principal holding the head-neutral session and exposing its
/// status over the shell pipe.
/// </summary>
public interface IHeadNeutralCalibrationPort
{
    /// <summary>
    /// Start (or own the already-running) session.
    /// </summary>
    Task<HeadNeutralCalibrationSnapshot> StartAsync(CancellationToken ct);

    /// <summary>
    /// Report the current session's snapshot.
    /// </summary>
    Task<HeadNeutralCalibrationSnapshot> GetStatusAsync(CancellationToken ct);

    /// <summary>
    /// Stop the calibration session.
    /// </summary>
    Task<HeadNeutralCalibrationSnapshot> StopAsync(CancellationToken ct);
}
