/*
 * Provides a small always-on-top test button that lifts the lock and exits the student app. The
 * window refuses to close until a release succeeds. A click runs release, then sets allowClose and
 * calls exit; on failure it shows a retry message. A one-second timer keeps the window where
 * QaEmergencyExitPlacement puts it and above other topmost windows.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Serilog;

namespace AlvaTo.Student.UI.Lockdown;

public static class QaEmergencyExitPlacement
{
    private const double Margin = 12;

    /// <summary>
    /// Right-aligns the window 12 units from the work area's right edge and centers it vertically
    /// at 72% of the height; for example, a 1920x1040 area and a 200x60 window give left 1708 and
    /// top 718.8.
    /// </summary>
    public static Rect GetBounds(Rect workArea, Size windowSize)
    {
        var left = Math.Max(workArea.Left, workArea.Right - windowSize.Width - Margin);
        // Math.Max keeps the clamp's upper bound at or above Top when the window is taller than
        // the work area, because Math.Clamp throws if min exceeds max; the window is then pinned
        // to the top.
        var top = Math.Clamp(workArea.Top + workArea.Height * 0.72 -
                             windowSize.Height / 2,
            workArea.Top, Math.Max(workArea.Top, workArea.Bottom - windowSize.Height));
        return new Rect(new Point(left, top), windowSize);
    }
}

internal sealed class QaEmergencyExitWindow : Window
{
    private readonly DispatcherTimer keepVisible;
    private readonly Button button;
    private readonly TextBlock status;
    private readonly Func<Task> release;
    private readonly Action exit;
    private readonly ILogger logger;
    private bool allowClose;

    internal QaEmergencyExitWindow(
        Func<Task> release, Action exit, ILogger logger)
    {
        this.release = release;
        this.exit = exit;
        this.logger = logger;
        Title = "AlvaTo 테스트 비상탈출";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Not activated on show, so the lockdown window keeps focus.
        ShowActivated = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        Background = Brushes.White;

        button = new Button
        {
            Content = "비상탈출 · 테스트", MinWidth = 176, MinHeight = 44,
            Padding = new Thickness(16, 8, 16, 8),
            Background = new SolidColorBrush(Color.FromRgb(0xA6, 0x1B, 0x1B)),
            Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.SemiBold,
            ToolTip = "이 기기의 잠금을 해제하고 학생 앱을 종료합니다. 답안은 제출하지 않습니다."
        };
        AutomationProperties.SetAutomationId(button, "QaEmergencyExitButton");
        button.Click += OnEscapeClick;
        status = new TextBlock
        {
            MaxWidth = 240, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8), Visibility = Visibility.Collapsed
        };
        Content = new StackPanel { Children = { button, status } };
        keepVisible = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        keepVisible.Tick += (_, _) => KeepInCorner();
        // Placement waits for Loaded, when ActualWidth and ActualHeight are known.
        Loaded += (_, _) =>
        {
            KeepInCorner();
            keepVisible.Start();
        };
        Closed += (_, _) => keepVisible.Stop();
    }

    internal void KeepInCorner()
    {
        var bounds = QaEmergencyExitPlacement.GetBounds(
            SystemParameters.WorkArea, new Size(ActualWidth, ActualHeight));
        Left = bounds.Left;
        Top = bounds.Top;
        // Reassert order without stealing activation from the lockdown window.
        Topmost = false;
        Topmost = true;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Any close request is cancelled until a release has been confirmed.
        if (!allowClose) e.Cancel = true;
        base.OnClosing(e);
    }

    private async void OnEscapeClick(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the release runs, so repeated clicks cannot start
        // overlapping requests.
        button.IsEnabled = false;
        button.Content = "잠금 해제 중…";
        status.Visibility = Visibility.Collapsed;
        try
        {
            // Resumes on the UI thread, which the later control updates need.
            await release().ConfigureAwait(true);
            allowClose = true;
            exit();
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "QA emergency exit not confirmed");
            status.Text = "잠금 해제를 확인하지 못했습니다. 다시 시도해 주세요.";
            status.Visibility = Visibility.Visible;
            button.Content = "비상탈출 다시 시도";
            button.IsEnabled = true;
        }
    }
}
