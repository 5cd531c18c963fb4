namespace AlvaTo.Service.Guards;

/// <summary>
/// Stable enforcement event method identifiers.
/// </summary>
public static class NativeGuardEventMethods
{
    /// <summary>
    /// Changing any of these strings changes the event method name that is emitted, so treat them
    /// as fixed.
    /// </summary>
    public const string ProcessBlocked = "tamper.process.blocked";
    public const string DisplayBlocked = "display.multiMonitorBlocked";
    public const string UsbBlocked = "usb.deviceInsertedBlocked";
    public const string ClipboardBlocked = "clipboard.blockedInStrict";
    public const string RemoteControlDetected = "block.remoteControlDetected";
    public const string VirtualCameraDetected = "block.virtualCameraDetected";
    public const string HotkeyObserved = "hotkey.observed";
    public const string KeyBlocked = "input.keyBlocked";
}
