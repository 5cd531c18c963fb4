/*
 * Holds the exact wire strings for CPU architecture, build channel, enforcement and sensor ids,
 * each as a public const in its own static class, so callers share one spelling instead of
 * repeating literals. Because they are const, their values are compiled into every assembly that
 * uses them, and changing one means rebuilding those callers.
 */
namespace AlvaTo.Common.Bridge;

/// <summary>
/// Values are lowercase.
/// </summary>
public static class ArchId
{
    public const string X64 = "x64";
    public const string Arm64 = "arm64";
}

/// <summary>
/// NativeClientIdentity.FromInformationalVersion returns Alpha or Beta for a matching prerelease
/// label and Stable for everything else, so Debug never comes from that parser.
/// </summary>
public static class BuildChannelId
{
    public const string Stable = "stable";
    public const string Beta = "beta";
    public const string Alpha = "alpha";
    public const string Debug = "debug";
}

/// <summary>
/// Values are snake_case, and some do not follow their names: KillUnauthorizedProc is
/// "kill_unauthorized_process" and BlockVirtualCamera is "block_virtualcam". Use the constant
/// rather than building the string from the name.
/// </summary>
public static class EnforcementId
{
    public const string BlockAltTab = "block_alttab";
    public const string BlockPrintScreen = "block_printscreen";
    public const string BlockF12 = "block_f12";
    public const string BlockClipboard = "block_clipboard";
    public const string BlockVirtualCamera = "block_virtualcam";
    public const string BlockExtraMonitor = "block_extra_monitor";
    public const string BlockUsbHid = "block_usb_hid";
    public const string BlockRemoteControl = "block_remote_control";
    public const string BlockExternalDomains = "block_external_domains";
    public const string KillUnauthorizedProc = "kill_unauthorized_process";
    public const string OverlayLockdown = "overlay_lockdown";
    public const string DisableDevTools = "disable_devtools";
    public const string DisableContextMenu = "disable_context_menu";
    public const string DisableDownload = "disable_download";
}

/// <summary>
/// Values are camelCase, unlike the snake_case enforcement ids. They must match exactly, for
/// example "processActivity", not "process_activity".
/// </summary>
public static class SensorId
{
    public const string Keystroke = "keystroke";
    public const string Mouse = "mouse";
    public const string Pen = "pen";
    public const string ProcessActivity = "processActivity";
    public const string WindowFocus = "windowFocus";
    public const string DisplayTopology = "displayTopology";
    public const string Usb = "usb";
    public const string Bluetooth = "bluetooth";
    public const string Clipboard = "clipboard";
    public const string NetworkChange = "networkChange";
    public const string Wifi = "wifi";
    public const string VirtualCamera = "virtualCamera";
    public const string RemoteControl = "remoteControl";
    public const string Hotkey = "hotkey";
    public const string Webcam = "webcam";
    public const string FaceLandmark = "faceLandmark";
    public const string Gaze = "gaze";
    public const string Posture = "posture";
    public const string ObjectDetector = "objectDetector";
    public const string HandTracker = "handTracker";
    public const string Audio = "audio";

    /// <summary>
    /// These six ids use the same camelCase form as the ids above.
    /// </summary>
    public const string EnvironmentLight = "environmentLight";
    public const string Presence = "presence";
    public const string Gyrometer = "gyrometer";
    public const string Accelerometer = "accelerometer";
    public const string Orientation = "orientation";
    public const string LightSensor = "lightSensor";
}
