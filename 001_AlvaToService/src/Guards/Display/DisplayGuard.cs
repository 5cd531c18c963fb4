using System.Reactive.Linq;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier1;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Guards.Display;

/// <summary>
/// Hosted guard that turns display-topology sensor events into block events while strict mode is
/// on and more than one display is active. Same lifecycle as the other sensor-backed guards.
/// </summary>
public sealed class DisplayGuard : IHostedService, IAsyncDisposable, IStrictModeGuard
{
    /// <summary>Method name that clients receive in the event envelope.</summary>
    public const string EventMethod = NativeGuardEventMethods.DisplayBlocked;

    private readonly ISensorBus _sensorBus;
    private readonly IEventBus _eventBus;
    private readonly ILogger _logger;
    private readonly object _stateLock = new();
    private bool _strictMode;

    private IDisposable? _subscription;
    private bool _started;
    private bool _disposed;
    public string GuardId => "DisplayGuard";
    public void ApplyStrictMode(bool strict) => UpdatePolicy(strict);

    /// <summary>현재 응답 정책. <c>UpdatePolicy</c>로 런타임 전환 시 다음 감지부터 적용됩니다.</summary>
    public bool StrictMode
    {
        get { lock (_stateLock) { return _strictMode; } }
    }

    public DisplayGuard(
        ISensorBus sensorBus,
        IEventBus eventBus,
        ILogger logger,
        bool initialStrictMode = false)
    {
        ArgumentNullException.ThrowIfNull(sensorBus);
        ArgumentNullException.ThrowIfNull(eventBus);
        ArgumentNullException.ThrowIfNull(logger);
        _sensorBus = sensorBus;
        _eventBus = eventBus;
        _logger = logger.ForContext<DisplayGuard>();
        _strictMode = initialStrictMode;
    }

    /// <summary>응답 정책을 런타임에 교체합니다(strict ↔ notify-only). 다음 감지부터 적용됩니다.</summary>
    public void UpdatePolicy(bool strictMode)
    {
        lock (_stateLock)
        {
            _strictMode = strictMode;
        }
        _logger.Information("DisplayGuard strictMode={Strict}로 교체", strictMode);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started)
            return Task.CompletedTask;

        _subscription = _sensorBus.Events
            .OfType<DisplayTopologyRawEvent>()
            .Subscribe(OnTopology);

        _started = true;
        _logger.Information("DisplayGuard 시작 (strict={Strict})", StrictMode);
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
            _logger.Warning(ex, "DisplayGuard: Dispose 중 StopAsync 실패");
        }
    }

    /// <summary>async void: every exception is caught inside, so none reaches the thread pool.</summary>
    private async void OnTopology(DisplayTopologyRawEvent evt)
    {
        try
        {
            bool strict;
            lock (_stateLock)
            {
                strict = _strictMode;
            }
            // A single display is the allowed layout; only strict mode blocks extra ones.
            if (!strict || evt.MonitorCount <= 1)
                return;

            var payload = new DisplayBlockedPayload(evt.MonitorCount, evt.Timestamp);
            var rpc = RpcEnvelopeExtensions.WithParams(Guid.NewGuid().ToString("N"), "event", EventMethod, payload, RpcEnvelopeExtensions.CamelCaseOptions);
            await _eventBus.PublishAsync(rpc, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "DisplayGuard: 처리 실패 monitorCount={MonitorCount}", evt.MonitorCount);
        }
    }

    public sealed record DisplayBlockedPayload(
        int MonitorCount,
        DateTimeOffset Timestamp);
}
