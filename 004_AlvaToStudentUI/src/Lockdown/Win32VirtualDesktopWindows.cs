using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace AlvaTo.Student.UI.Lockdown;

/// <summary>
/// <see cref="IVirtualDesktopWindows"/> over the shell's IVirtualDesktopManager (Windows 10
/// 1809 or later). The current desktop is the one holding the foreground window.
/// </summary>
[SupportedOSPlatform("windows10.0.17763")]
public sealed class Win32VirtualDesktopWindows : IVirtualDesktopWindows, IDisposable
{
    private static readonly Guid ManagerClsid = new("aa509086-5ca9-4c25-8f95-589d3c07b48a");

    private IVirtualDesktopManager? _manager;

    public Win32VirtualDesktopWindows()
    {
        // A missing shell class fails construction instead of leaving a null manager.
        var type = Type.GetTypeFromCLSID(ManagerClsid, throwOnError: true)!;
        _manager = (IVirtualDesktopManager)Activator.CreateInstance(type)!;
    }

    public bool IsOnCurrentDesktop(nint window) =>
        Manager.IsWindowOnCurrentVirtualDesktop(window, out var onCurrent) != 0 || onCurrent;

    public Guid GetCurrentDesktop()
    {
        var foreground = GetForegroundWindow();
        // No foreground window, or a failed lookup, gives Guid.Empty, which Recover treats as
        // unknown.
        return foreground != 0 && Manager.GetWindowDesktopId(foreground, out var desktop) == 0
            ? desktop
            : Guid.Empty;
    }

    public bool MoveToDesktop(nint window, Guid desktop) =>
        Manager.MoveWindowToDesktop(window, ref desktop) == 0;

    private IVirtualDesktopManager Manager =>
        _manager ?? throw new ObjectDisposedException(nameof(Win32VirtualDesktopWindows));

    public void Dispose()
    {
        // A second call does nothing. Later calls through Manager throw ObjectDisposedException.
        if (_manager is null) return;
        Marshal.ReleaseComObject(_manager);
        _manager = null;
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [ComImport]
    [Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManager
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing. The method order must match the
        /// native interface.
        /// </summary>
        [PreserveSig]
        int IsWindowOnCurrentVirtualDesktop(nint topLevelWindow, [MarshalAs(UnmanagedType.Bool)] out bool onCurrentDesktop);

        [PreserveSig]
        int GetWindowDesktopId(nint topLevelWindow, out Guid desktopId);

        [PreserveSig]
        int MoveWindowToDesktop(nint topLevelWindow, ref Guid desktopId);
    }
}
