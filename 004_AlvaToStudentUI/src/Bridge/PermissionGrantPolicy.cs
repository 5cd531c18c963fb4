/*
 * Enumerates the WebView permission kinds and the three decisions that can answer a permission
 * request.
 */
namespace AlvaTo.Student.UI.Bridge;

public enum PermissionKind
{
    Other,
    Camera,
    Microphone,
    DesktopMediaStream,
    ClipboardRead,
    Notifications,
    Geolocation,
    FileReadWrite,
}

public enum PermissionDecision
{
    /// <summary>Let WebView show its own prompt.</summary>
    Default,
    Allow,
    Deny,
}
