/*
 * Decides which window messages the overlay swallows: every WM_CLOSE, and WM_SYSKEYDOWN only when
 * the virtual key in wParam is F4.
 */
namespace AlvaTo.Student.UI.Lockdown;

internal static class LockdownOverlayMessageGuard
{
    public const int WmClose = 0x0010;
    public const int WmSysKeyDown = 0x0104;
    public const int VirtualKeyF4 = 0x73;

    public static bool ShouldBlockWindowMessage(int message, nint wParam)
    {
        return message == WmClose ||
               (message == WmSysKeyDown && wParam.ToInt32() == VirtualKeyF4);
    }
}
