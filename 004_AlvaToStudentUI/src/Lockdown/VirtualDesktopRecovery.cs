namespace AlvaTo.Student.UI.Lockdown;

/// <summary>
/// Brings exam windows that sit on another virtual desktop back to the one the student is
/// looking at, then lets the app restore and focus them.
/// </summary>
public sealed class VirtualDesktopRecovery
{
    private readonly IVirtualDesktopWindows _desktops;
    private readonly Action _onRecovered;

    /// <param name="onRecovered">Runs after at least one window was moved.</param>
    public VirtualDesktopRecovery(IVirtualDesktopWindows desktops, Action onRecovered)
    {
        _desktops = desktops ?? throw new ArgumentNullException(nameof(desktops));
        _onRecovered = onRecovered ?? throw new ArgumentNullException(nameof(onRecovered));
    }

    /// <summary>
    /// False when a window could not be moved or the current desktop is unknown; true when every
    /// window is on the current desktop.
    /// </summary>
    public bool Recover(IReadOnlyList<nint> windows)
    {
        ArgumentNullException.ThrowIfNull(windows);
        Guid? current = null;
        var moved = false;
        foreach (var window in windows)
        {
            if (window == 0 || _desktops.IsOnCurrentDesktop(window)) continue;
            current ??= _desktops.GetCurrentDesktop();
            if (current == Guid.Empty || !_desktops.MoveToDesktop(window, current.Value)) return false;
            moved = true;
        }
        if (moved) _onRecovered();
        return true;
    }
}
