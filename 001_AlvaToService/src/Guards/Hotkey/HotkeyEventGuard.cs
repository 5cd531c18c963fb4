using System.Reactive.Linq;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier1;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Guards.Hotkey;

/// <summary>
/// Hosted observer that reports every watched keyboard shortcut from the sensor bus as a
/// <c>hotkey.observed</c> event. It blocks nothing and has no strict mode, so it is not an
/// <see cref="IStrictModeGuard"/>; each event carries the running total of shortcuts seen.
/// </summary>
public sealed class HotkeyEventGuard : IHostedService, IAsyncDisposable
{
    /// <summary>Method name that clients receive in the event envelope.</summary>
    public const string EventMethod = NativeGuardEventMethods.HotkeyObserved;

    private readonly ISensorBus _sensorBus;
    private readonly IEventBus _eventBus;
    private readonly ILogger _logger;

    private IDisposable? _subscription;
    private int _totalCount;
    private bool _started;
    private bool _disposed;

    public HotkeyEventGuard(
        ISensorBus sensorBus,
        IEventBus eventBus,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(sensorBus);
        ArgumentNullException.ThrowIfNull(eventBus);
        ArgumentNullException.ThrowIfNull(logger);
        _sensorBus = sensorBus;
        _eventBus = eventBus;
        _logger = logger.ForContext<HotkeyEventGuard>();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started)
            return Task.CompletedTask;

        _subscription = _sensorBus.Events
            .OfType<HotkeyRawEvent>()
            .Subscribe(OnHotkey);

        _started = true;
        _logger.Information("HotkeyEventGuard 시작");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (!_started)
            return Task.CompletedTask;

        _subscription?.Dispose();
        _subscription = null;
        _started = false;
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        _disposed = true;

        try
        {
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "HotkeyEventGuard: Dispose 중 StopAsync 실패");
        }
    }

    /// <summary>async void: every exception is caught inside, so none reaches the thread pool.</summary>
    private async void OnHotkey(HotkeyRawEvent evt)
    {
        try
        {
            var total = Interlocked.Increment(ref _totalCount);
            var payload = new HotkeyObservedPayload(evt.Hotkey, total, evt.Timestamp);
            var rpc = RpcEnvelopeExtensions.WithParams(Guid.NewGuid().ToString("N"), "event", EventMethod, payload, RpcEnvelopeExtensions.CamelCaseOptions);
            await _eventBus.PublishAsync(rpc, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "HotkeyEventGuard: 처리 실패 hotkey={Hotkey}", evt.Hotkey);
        }
    }

    public sealed record HotkeyObservedPayload(
        string Hotkey,
        int TotalCount,
        DateTimeOffset Timestamp);
}
