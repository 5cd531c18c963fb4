/*
 * Bridges Windows session switch notifications to ISessionChangeNotifier as a hosted service.
 * StartAsync subscribes one handler to SystemEvents.SessionSwitch. Each switch is reduced to Stop
 * or Resume and raised as SessionChange, and StopAsync removes the subscription. Start and stop
 * are idempotent through _started, and after disposal the notifier unsubscribes and cannot be
 * started again.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using Serilog;

namespace AlvaTo.Service.ScreenShare;

/// <summary>
/// Microsoft.Win32.SystemEvents.SessionSwitch 를
/// ISessionChangeNotifier 로 노출하는 어댑터.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SystemEventsSessionChangeNotifier
    : ISessionChangeNotifier, IHostedService, IAsyncDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// Holds the exact delegate instance that was subscribed, so StopAsync can remove that same
    /// instance. It is null whenever nothing is subscribed.
    /// </summary>
    private SessionSwitchEventHandler? _handler;
    private bool _started;
    private bool _disposed;

    public event EventHandler<SessionChangeEventArgs>? SessionChange;

    public SystemEventsSessionChangeNotifier(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<SystemEventsSessionChangeNotifier>();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Starting after DisposeAsync throws, so a disposed notifier cannot resubscribe. A
        // repeated start returns without adding a second handler.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started)
        {
            return Task.CompletedTask;
        }

        _handler = OnSystemSessionSwitch;
        SystemEvents.SessionSwitch += _handler;
        _started = true;
        _logger.Information("SystemEventsSessionChangeNotifier 구독 시작");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (!_started)
        {
            return Task.CompletedTask;
        }

        if (_handler is not null)
        {
            SystemEvents.SessionSwitch -= _handler;
            _handler = null;
        }

        _started = false;
        _logger.Information("SystemEventsSessionChangeNotifier 구독 종료");
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set before stopping, so a second dispose returns at once and any later
        // StartAsync throws.
        _disposed = true;
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
    }

    private void OnSystemSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        var mapped = MapReason(e.Reason);
        _logger.Information(
            "SystemEventsSessionChangeNotifier session switch 원본={Raw} → {Mapped}",
            e.Reason, mapped);

        // Copying the event to a local keeps the null check and the call on the same delegate,
        // even if a subscriber leaves in between.
        var handler = SessionChange;
        if (handler is null)
        {
            return;
        }

        // Subscriber exceptions are logged, not rethrown, so they never escape into the
        // SystemEvents callback.
        try
        {
            handler(this, new SessionChangeEventArgs(mapped, e.Reason.ToString()));
        }
        catch (Exception ex)
        {
            _logger.Warning(
                ex,
                "SystemEventsSessionChangeNotifier: SessionChange 핸들러 실패 reason={Reason}",
                e.Reason);
        }
    }

    private static SessionChangeReason MapReason(SessionSwitchReason raw)
    {
        // Lock and disconnect reasons map to Stop, while connect, unlock and logon map to Resume.
        // Any other reason, such as SessionLogoff, falls back to Stop.
        return raw switch
        {
            SessionSwitchReason.SessionLock => SessionChangeReason.Stop,
            SessionSwitchReason.ConsoleDisconnect => SessionChangeReason.Stop,
            SessionSwitchReason.ConsoleConnect => SessionChangeReason.Resume,
            SessionSwitchReason.SessionUnlock => SessionChangeReason.Resume,
            SessionSwitchReason.RemoteConnect => SessionChangeReason.Resume,
            SessionSwitchReason.SessionLogon => SessionChangeReason.Resume,
            SessionSwitchReason.RemoteDisconnect => SessionChangeReason.Stop,
            _ => SessionChangeReason.Stop
        };
    }
}
