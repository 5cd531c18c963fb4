/*
 * Immutable set of on/off switches for proctoring analysis and collection features; each defaults
 * to true, so an initializer only needs to name the features it turns off.
 */
namespace AlvaTo.Service.Backend;

public sealed record ProctoringAnalysisSnapshot
{
    public bool VisionEnabled { get; init; } = true;

    public bool BodyPoseEnabled { get; init; } = true;

    public bool KeystrokeCollect { get; init; } = true;

    public bool PointerCollect { get; init; } = true;

    public bool ScrollCollect { get; init; } = true;

    public bool TabSwitchDetect { get; init; } = true;

    public bool WindowFocusDetect { get; init; } = true;

    public bool ExternalStorageMonitor { get; init; } = true;

    public bool SystemMonitor { get; init; } = true;

    public bool NetworkMonitor { get; init; } = true;
}
