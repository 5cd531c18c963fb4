using System.Runtime.InteropServices;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Tells running programs that the machine environment changed, as the system dialog does after an
/// edit.
/// </summary>
internal static class WindowsEnvironmentChangeNotifier
{
    private const nint HwndBroadcast = 0xFFFF;
    private const uint WmSettingChange = 0x001A;
    private const uint SmtoAbortIfHung = 0x0002;
    private const uint TimeoutMilliseconds = 5_000;

    /// <summary>
    /// Best effort: a window that hangs is skipped after the timeout and the result is not checked,
    /// because the registry already holds the restored values.
    /// </summary>
    public static void Broadcast()
        => SendMessageTimeout(HwndBroadcast, WmSettingChange, 0, "Environment", SmtoAbortIfHung, TimeoutMilliseconds, out _);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageTimeoutW")]
    private static extern nint SendMessageTimeout(
        nint window,
        uint message,
        nuint wParam,
        string lParam,
        uint flags,
        uint timeout,
        out nuint result);
}
