/*
 * Puts a window into and out of full-screen, always-on-top mode through IKioskWindow, whose WPF
 * implementation forwards each property straight to a Window. EnterKiosk sets border and resize
 * mode before maximizing, then makes the window topmost and shows and activates it. ExitKiosk
 * clears topmost first and restores the other three properties, but leaves visibility and focus
 * unchanged.
 */
using System.Windows;

namespace AlvaTo.Student.UI;

/// <summary>
/// 切換視窗的 kiosk 狀態。WPF 的 WindowStyle/WindowState/ResizeMode 是獨立
/// 屬性（style 不會自動跟著 fullscreen 翻 WindowState），這層顯式設定
/// kiosk 樣式/狀態而不靠 WPF 的隱式同步。
/// <para>
/// 進入時：無邊框、不可調整大小、最大化、置頂，並顯示與啟用視窗。
/// 離開時：取消置頂、恢復可調整大小、單一邊框與一般視窗狀態。
/// </para>
/// </summary>
public static class KioskController {

    /// <param name="window"><c>IKioskWindow</c>（WPF 窗為 <c>WindowKioskAdapter</c>）。</param>
    public static void EnterKiosk(IKioskWindow window) {
        ArgumentNullException.ThrowIfNull(window);

        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = ResizeMode.NoResize;
        window.WindowState = WindowState.Maximized;
        window.Topmost = true;
        window.ShowAndActivate();
    }

    public static void ExitKiosk(IKioskWindow window) {
        ArgumentNullException.ThrowIfNull(window);

        window.Topmost = false;
        window.ResizeMode = ResizeMode.CanResize;
        window.WindowStyle = WindowStyle.SingleBorderWindow;
        window.WindowState = WindowState.Normal;
    }
}

internal sealed class WindowKioskAdapter : IKioskWindow {
    private readonly Window _window;

    public WindowKioskAdapter(Window window) {
        // A null window throws at construction, so every later property access has a target.
        _window = window ?? throw new ArgumentNullException(nameof(window));
    }

    public WindowStyle WindowStyle {
        get => _window.WindowStyle;
        set => _window.WindowStyle = value;
    }

    public WindowState WindowState {
        get => _window.WindowState;
        set => _window.WindowState = value;
    }

    public ResizeMode ResizeMode {
        get => _window.ResizeMode;
        set => _window.ResizeMode = value;
    }

    public bool Topmost {
        get => _window.Topmost;
        set => _window.Topmost = value;
    }

    public void ShowAndActivate() {
        // Show is skipped for an already visible window, while Activate always runs, so calling
        // EnterKiosk again just brings the window forward.
        if (!_window.IsVisible) {
            _window.Show();
        }

        _window.Activate();
    }
}
