/*
 * Borderless, topmost, see-through window covering the primary screen, showing a large countdown
 * number under a fixed heading. It is shown without activation and takes no focus or hit testing.
 * Once its native handle exists, it gets extra extended style bits and a message hook. Render with
 * a number updates the text and shows the window; Render with null hides it.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace AlvaTo.Student.UI.Notifications;

internal sealed class ProctoringStartCountdownWindow : Window
{
    private readonly TextBlock _number;

    public ProctoringStartCountdownWindow()
    {
        Title = "AlvaTo 시험 시작 안내";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        PositionOnDisplay();
        ShowActivated = false;
        ShowInTaskbar = false;
        Focusable = false;
        IsHitTestVisible = false;
        Topmost = true;
        AllowsTransparency = true;
        // Mostly opaque dark fill. AllowsTransparency is needed for the alpha channel to let the
        // desktop show through.
        Background = new SolidColorBrush(Color.FromArgb(210, 15, 23, 42));

        _number = new TextBlock
        {
            FontSize = 144,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        Content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "시험이 곧 시작됩니다", FontSize = 28, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16) },
                _number
            }
        };

        // The native handle only exists after SourceInitialized, so the style change and the hook
        // are applied here rather than in the constructor.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            var style = GetWindowLong(hwnd, -20);
            // SetWindowLong returns the previous value, so zero is ambiguous. Clearing the last
            // error first lets a zero result count as failure only when an error code was actually
            // set.
            Marshal.SetLastPInvokeError(0);
            // The new bits are ORed into the current extended style, so existing bits are kept.
            if (SetWindowLong(hwnd, -20, style | 0x20 | 0x08000000) == 0)
            {
                var error = Marshal.GetLastPInvokeError();
                if (error != 0) throw new System.ComponentModel.Win32Exception(error);
            }
            HwndSource.FromHwnd(hwnd)?.AddHook(WindowMessage);
        };
    }

    public void Render(int? seconds)
    {
        if (seconds is null)
        {
            Hide();
            return;
        }
        _number.Text = seconds.Value.ToString(CultureInfo.InvariantCulture);
        // The size is set again on every render so it follows changes to the primary screen's
        // dimensions.
        PositionOnDisplay();
        if (!IsVisible) Show();
    }

    private void PositionOnDisplay()
    {
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;
    }

    /// <summary>
    /// Answers two specific messages with fixed results and marks them handled. Every other message
    /// is left to default processing by returning zero with handled still false.
    /// </summary>
    private static IntPtr WindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == 0x84) { handled = true; return new IntPtr(-1); }
        if (message == 0x21) { handled = true; return new IntPtr(3); }
        return IntPtr.Zero;
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);
}
