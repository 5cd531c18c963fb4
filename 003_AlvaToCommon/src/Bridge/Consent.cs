namespace AlvaTo.Common.Bridge;

/// <summary>
/// Consent snapshot: the four analysis/upload/reporting flags plus the two stream flags,
/// which default to off.
/// </summary>
public sealed record Consent(
    bool CameraAnalysis,
    bool MicAnalysis,
    bool SensorRawUpload,
    bool BehaviorReporting,
    bool CameraStream = false,
    bool MicStream = false);
