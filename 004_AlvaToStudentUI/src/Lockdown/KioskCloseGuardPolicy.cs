/*
 * Window closing is cancelled exactly while kiosk mode is active.
 */
namespace AlvaTo.Student.UI.Lockdown;

internal static class KioskCloseGuardPolicy
{
    public static bool ShouldCancelClosing(bool kioskActive) => kioskActive;
}
