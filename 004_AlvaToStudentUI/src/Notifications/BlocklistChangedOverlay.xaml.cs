/*
 * Toast window listing domains added to and removed from the blocklist, placed at the bottom-right
 * of the work area. It closes after six seconds through a UI-thread timer, or earlier through its
 * close button. ShowAndAutoClose fills and shows the two sections and starts the timer, but closes
 * at once if both lists are empty.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Threading;

namespace AlvaTo.Student.UI.Notifications;

/// <summary>
/// <c>policy.blocklist.changed</c> 이벤트 수신 시 띄우는 우하단 토스트 오버레이.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class BlocklistChangedOverlay : Window
{
    public const int AutoCloseMs = 6_000;

    private readonly DispatcherTimer _closeTimer;

    public BlocklistChangedOverlay()
    {
        InitializeComponent();
        _closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(AutoCloseMs) };
        // The timer is stopped before closing so it cannot tick again after the window is gone.
        _closeTimer.Tick += (_, _) =>
        {
            _closeTimer.Stop();
            Close();
        };
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        PositionBottomRight();
    }

    public void ShowAndAutoClose(string[] added, string[] removed)
    {
        ArgumentNullException.ThrowIfNull(added);
        ArgumentNullException.ThrowIfNull(removed);

        // A section is shown only when its list is non-empty; an empty list collapses the section
        // so it takes no space.
        if (added.Length > 0)
        {
            AddedItems.ItemsSource = added;
            AddedPanel.Visibility = Visibility.Visible;
        }
        else
        {
            AddedPanel.Visibility = Visibility.Collapsed;
        }

        if (removed.Length > 0)
        {
            RemovedItems.ItemsSource = removed;
            RemovedPanel.Visibility = Visibility.Visible;
        }
        else
        {
            RemovedPanel.Visibility = Visibility.Collapsed;
        }

        if (added.Length == 0 && removed.Length == 0)
        {
            Close();
            return;
        }

        // The timer starts only after Show, so the six seconds count from the moment the toast
        // appears.
        Show();
        _closeTimer.Start();
    }

    private void PositionBottomRight()
    {
        var work = SystemParameters.WorkArea;
        // WPF의 ActualWidth/Height는 측정 후에만 정확하므로 OnLoaded 시점에 재계산.
        Left = work.Right - ActualWidth - 20;
        Top = work.Bottom - ActualHeight - 20;
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closing by hand also stops the auto-close timer so it does not tick afterwards.
        _closeTimer.Stop();
        Close();
    }
}
