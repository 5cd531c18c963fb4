/*
 * Checks, reads and changes which virtual desktop a window handle sits on.
 */
namespace AlvaTo.Student.UI.Lockdown;

public interface IVirtualDesktopWindows
{
    bool IsOnCurrentDesktop(nint window);
    Guid GetCurrentDesktop();
    bool MoveToDesktop(nint window, Guid desktop);
}
