using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using H.NotifyIcon;
using Serilog;

namespace AlvaTo.Student.UI.Tray;

/// <summary>
/// Manages the student-app's notification-area icon and context
/// menu.
///
/// <para>Tray visibility rule:</para>
/// <list type="bullet">
///   <item><description>
///     Tray icon is ALWAYS shown on app startup. Students can recover the
///     app window via the tray icon regardless of exit-protection state.
///   </description></item>
///   <item><description>
///     The "종료" (Exit) context-menu item is hidden unless
///     <see cref="ExitProtection.IsExitAllowed"/> is <c>true</c>. The item
///     is re-evaluated on <see cref="RefreshExitMenuVisibility"/>.
///   </description></item>
/// </list>
/// </summary>
/// <remarks>
/// The factory (which constructs a new window) is
/// injected as a <c>Func&lt;Window&gt;</c> and the controller keeps a
/// reference to exactly one window for its lifetime.
/// </remarks>
[SupportedOSPlatform("windows5.1.2600")]
public sealed class TrayIconController : IDisposable
{
    private readonly ExitProtection _exitProtection;
    private readonly Func<Window> _windowFactory;
    private readonly ILogger _logger;
    private TaskbarIcon? _tray;
    private MenuItem? _exitMenuItem;
    private MenuItem? _modeStatusItem;
    private Window? _attachedWindow;
    private bool _disposed;
    private string? _proctoringTimerSubtext;
    private string? _screenShareSubtext;
    private string _modeTooltip = "포커스팡 (대기)";

    public TrayIconController(
        ExitProtection exitProtection,
        Func<Window> factory,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(exitProtection);
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(logger);

        _exitProtection = exitProtection;
        _windowFactory = factory;
        _logger = logger;
    }

    /// <summary>
    /// Register the live MainWindow so subsequent tray interactions
    /// (double-click, 열기) reuse it instead of building a new instance.
    /// Call after <c>MainWindow.Show()</c> on the UI thread.
    /// </summary>
    public void AttachWindow(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Attaching the same window again does nothing. Attaching a different one requires
        // DetachWindow first, so exactly one window is kept.
        if (_attachedWindow is not null && !ReferenceEquals(_attachedWindow, window))
        {
            throw new InvalidOperationException(
                "AttachWindow: 이미 다른 Window 가 연결되어 있다. DetachWindow 를 먼저 호출.");
        }

        _attachedWindow = window;
    }

    /// <summary>
    /// Drop the cached Window reference — next tray interaction will
    /// trigger the injected factory and attach a fresh instance.
    /// </summary>
    public void DetachWindow()
    {
        _attachedWindow = null;
    }

    public void Show()
    {
        // Show runs only once; repeat calls keep the existing icon and menu.
        if (_tray is not null)
        {
            return;
        }

        var contextMenu = new ContextMenu();

        var openMenuItem = new MenuItem { Header = "열기" };
        openMenuItem.Click += (_, _) => ShowAndActivate();
        contextMenu.Items.Add(openMenuItem);

        _modeStatusItem = new MenuItem
        {
            Header = "현재: 대기",
            IsEnabled = false,
        };
        contextMenu.Items.Add(_modeStatusItem);

        _exitMenuItem = new MenuItem { Header = "종료" };
        _exitMenuItem.Click += (_, _) => RequestExit();
        contextMenu.Items.Add(_exitMenuItem);

        _tray = new TaskbarIcon
        {
            ToolTipText = ComposeTooltip(),
            ContextMenu = contextMenu,
            IconSource = AppIcon.TrayImageSource,
        };
        _tray.TrayMouseDoubleClick += (_, _) => ShowAndActivate();

        // Materialize the native notification-area icon NOW, before any
        // student.state.changed arrives. H.NotifyIcon defers Shell_NotifyIconW
        // NIM_ADD until something forces visual realization — lazy creation
        // means a state change arriving while minimized never paints, and the
        // minimized app becomes unrecoverable. Setting ToolTipText above only
        // mutates a cached DependencyProperty; ForceCreate is the point that
        // actually adds the icon.
        _tray.ForceCreate(false);
        _logger.Information(
            "트레이 아이콘 생성 isCreated={IsCreated} hasIconSource={HasIconSource}",
            _tray.IsCreated,
            AppIcon.TrayImageSource is not null);

        RefreshExitMenuVisibility();
    }

    public void RefreshExitMenuVisibility()
    {
        if (_exitMenuItem is null)
        {
            return;
        }

        // This is evaluated only here and in Show. Callers must call it again whenever the exit
        // permission changes, or the menu item goes stale.
        _exitMenuItem.Visibility = _exitProtection.IsExitAllowed
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public void UpdateModeDisplay(string tooltip, string statusLabel)
    {
        ArgumentNullException.ThrowIfNull(tooltip);
        ArgumentNullException.ThrowIfNull(statusLabel);

        // The mode text is saved even before Show, so the icon created later starts with the
        // current tooltip.
        _modeTooltip = tooltip;

        if (_tray is not null)
        {
            _tray.ToolTipText = ComposeTooltip();
        }

        if (_modeStatusItem is not null)
        {
            _modeStatusItem.Header = statusLabel;
        }
    }

    /// <summary>
    /// The tooltip reports proctoring screen-frame capture health
    /// alongside the connection mode. Pass <c>null</c> when no proctoring
    /// stream is active — the tooltip then collapses back to just the mode row.
    /// </summary>
    public void UpdateScreenShareStats(string? subtext)
    {
        // Blank or whitespace text counts as no stream, and drops the segment.
        _screenShareSubtext = string.IsNullOrWhiteSpace(subtext) ? null : subtext;

        if (_tray is not null)
        {
            _tray.ToolTipText = ComposeTooltip();
        }
    }

    /// <summary>
    /// Tray is a passive timer mirror for proctoring: admin-supplied timer
    /// changes arrive via pipe (<c>proctoring.timer.synced</c>) and are rendered
    /// here only; the exam-end barrier remains owned by the lock screen.
    /// </summary>
    public void UpdateProctoringTimerStatus(string? subtext)
    {
        // Blank or whitespace text removes the timer segment.
        _proctoringTimerSubtext = string.IsNullOrWhiteSpace(subtext) ? null : subtext;

        if (_tray is not null)
        {
            _tray.ToolTipText = ComposeTooltip();
        }
    }

    private string ComposeTooltip()
    {
        // The order is fixed: mode, then timer, then screen share, joined by " — ". An example is
        // "mode — Exam 05:00 left — share stats".
        var segments = new List<string>(capacity: 3) { _modeTooltip };
        if (_proctoringTimerSubtext is not null)
        {
            segments.Add(_proctoringTimerSubtext);
        }

        if (_screenShareSubtext is not null)
        {
            segments.Add(_screenShareSubtext);
        }

        return string.Join(" — ", segments);
    }

    /// <summary>
    /// Visible for tests to assert tooltip composition without a live tray.
    /// </summary>
    internal string CurrentTooltip => ComposeTooltip();

    /// <summary>
    /// Reveal the attached <see cref="Window"/> (lazy-creating via the
    /// injected factory if none is currently attached).
    /// </summary>
    public void ShowAndActivate()
    {
        // 트레이 → 활성 창 복원. 데모·실배치에서 창이 minimize 된 채 보이지
        // 않는 회귀를 해소하기 위해 다음 명시 순서를 강제:
        //   1) ShowInTaskbar = true       — taskbar 진입점 복귀
        //   2) Visibility = Visible       — 닫혀 있는 창 표면화
        //   3) Show() 보강               — Hidden 상태에서 창 시스템에 등록
        //   4) WindowState = Normal       — minimized 아이콘 상태 해제
        //   5) Activate() + Topmost 토글   — Z-order 최상단 강제
        var window = _attachedWindow;
        // When no window is attached, a new one is built and kept, so later opens reuse it until
        // DetachWindow.
        if (window is null)
        {
            window = _windowFactory();
            _attachedWindow = window;
        }

        window.ShowInTaskbar = true;
        window.Visibility = Visibility.Visible;
        // Setting Visibility may already show the window. Show is called only if it is still not
        // visible.
        if (!window.IsVisible)
        {
            window.Show();
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();

        // Topmost 토글로 포그라운드 강제.
        window.Topmost = true;
        window.Topmost = false;

        _logger.Information(
            "트레이 → 열기: 창 표면화 visible={Visible} state={State} size={Width}x{Height}",
            window.IsVisible,
            window.WindowState,
            window.ActualWidth,
            window.ActualHeight);
    }

    /// <summary>
    /// Visible-for-tests accessor for the currently attached Window; does
    /// not construct one lazily.
    /// </summary>
    internal Window? AttachedWindow => _attachedWindow;

    public void ShowBlockNotification(string title, string message)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(message);

        // Before Show, or after Dispose, notifications are dropped.
        if (_tray is null)
        {
            return;
        }

        try
        {
            _tray.ShowNotification(
                title: title,
                message: message,
                icon: H.NotifyIcon.Core.NotificationIcon.Warning);
        }
        catch (Exception ex)
        {
            // Toast failures should never break the happy path.
            _logger.Warning(ex, "Tray 알림 표시 실패: {Title}", title);
        }
    }

    public void RequestExit()
    {
        // Permission is checked again here and not only through menu visibility, because
        // RequestExit is public and can be called directly.
        if (!_exitProtection.IsExitAllowed)
        {
            _logger.Warning("Exit 요청됐지만 현재 허용되지 않음 — 무시.");
            return;
        }

        _logger.Information("트레이 → Exit 확인됨, 애플리케이션 종료.");

        // Close the owned window first, then shut down the app.
        _attachedWindow?.Close();
        Application.Current?.Shutdown();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Disposing removes the native icon. The window is only released, not closed.
        _tray?.Dispose();
        _tray = null;
        _attachedWindow = null;
    }
}
