/*
 * Provides the full-screen lock window, which animates itself in and out and filters its own Win32
 * messages. Loaded plays a 300 ms ease-out fade plus a scale from 0.95 to 1, and
 * CloseWithAnimation reverses this over 220 ms, calling Close only when the fade finishes. The
 * message hook is attached once the native handle exists and removed on Closed; each message is
 * checked with LockdownOverlayMessageGuard.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace AlvaTo.Student.UI.Lockdown;

/// <summary>
/// 잠금 모드 시 화면을 덮는 overlay window.
/// 닫기만 차단 (WM_CLOSE, Alt+F4).
/// 열기/닫기 애니메이션 (페이드 + 약간의 크기 변화).
/// </summary>
[SupportedOSPlatform("windows5.1.2600")]
public partial class LockdownOverlay : Window, ILockdownOverlayView
{
    /// <summary>
    /// Kept so the same hook can be removed in OnClosed.
    /// </summary>
    private HwndSource? _hwndSource;

    public LockdownOverlay()
    {
        InitializeComponent();
        SourceInitialized += OnSourceInitialized;
        Closed += OnClosed;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 열기 애니메이션 — 페이드 인 + 약간 확대 → 등장.
        var ease = new System.Windows.Media.Animation.CubicEase
        {
            EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
        };
        var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300))
        {
            EasingFunction = ease
        };
        var scaleIn = new System.Windows.Media.Animation.DoubleAnimation(0.95, 1, TimeSpan.FromMilliseconds(300))
        {
            EasingFunction = ease
        };
        BeginAnimation(OpacityProperty, fadeIn);
        // The same animation drives X and Y, so both axes scale together.
        RootScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleIn);
        RootScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleIn);
    }

    public void CloseWithAnimation()
    {
        // 닫기 애니메이션 — 페이드 아웃 + 약간 축소 → 작아지며 사라짐 (220ms).
        var ease = new System.Windows.Media.Animation.CubicEase
        {
            EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn
        };
        // Starting from the current Opacity instead of 1 avoids a jump when closing interrupts the
        // fade-in.
        var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = ease
        };
        var scaleOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0.95, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = ease
        };
        // Close is tied to the fade's completion, so the window stays open until the animation
        // ends.
        fadeOut.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fadeOut);
        RootScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleOut);
        RootScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleOut);
    }

    /// <summary>
    /// WM_CLOSE 와 Alt+F4 를 차단한다.
    /// ALT 단독 SYSKEYDOWN 은 브라우저 메뉴 포커스를 열 수 있으므로 Alt+F4 조합만 차단한다.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The HwndSource only exists once the native handle is created, which is why the hook is
        // added here and not in the constructor.
        _hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        _hwndSource?.AddHook(WndProc);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _hwndSource?.RemoveHook(WndProc);
        _hwndSource = null;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (LockdownOverlayMessageGuard.ShouldBlockWindowMessage(msg, wParam))
        {
            // Marking the message handled keeps WPF and the default window procedure from acting
            // on it.
            handled = true;
            return IntPtr.Zero;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Explicit interface member that forwards to Window.Show, so the controller can show the
    /// overlay through ILockdownOverlayView.
    /// </summary>
    void ILockdownOverlayView.Show() => Show();
}
