using System.Runtime.Versioning;
using System.Windows;

namespace AlvaTo.Student.UI.Bootstrap;

/// <summary>
/// How the main window first appears. With ALVATO_UI_AUTO_SHOW set to "1" or "true" it opens in
/// front and is activated; otherwise it starts minimized without taking focus, and the tray opens
/// it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed record StartupMainWindowPresentationPolicy(WindowState InitialState, bool ActivateOnStartup)
{
    /// <summary>Reads the flag; anything but "1" or "true" (any case, trimmed) means no auto show.</summary>
    public static StartupMainWindowPresentationPolicy FromAutoShowFlag(string? flag)
    {
        var autoShow = flag?.Trim() is { } value
            && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
        return autoShow
            ? new StartupMainWindowPresentationPolicy(WindowState.Normal, true)
            : new StartupMainWindowPresentationPolicy(WindowState.Minimized, false);
    }

    /// <summary>Sets the window's state and focus behaviour before it is shown.</summary>
    public void ApplyTo(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.WindowState = InitialState;
        window.ShowActivated = ActivateOnStartup;
    }
}
