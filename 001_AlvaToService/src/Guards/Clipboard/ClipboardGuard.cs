using System.Reactive.Linq;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier1;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Guards.Clipboard;

/// <summary>
/// Hosted guard that turns clipboard-change sensor events into block events while strict mode is
/// on. Only the content kind and length travel; the content itself never does.
/// </summary>
public sealed class ClipboardGuard : IHostedService, IAsyncDisposable, IStrictModeGuard
{
    /// <summary>Method name that clients receive in the event envelope.</summary>
    public const string EventMethod = NativeGuardEventMethods.ClipboardBlocked;

    private readonly ISensorBus _sensorBus;
    private readonly IEventBus _eventBus;
    private readonly ILogger _logger;
    /// <summary>
    /// The lock covers only the strict flag, which sensor callbacks read on other threads while
    /// UpdatePolicy writes it.
    /// </summary>
    private readonly object _stateLock = new();
    private bool _strictMode;

    private IDisposable? _subscription;
    private bool _started;
    private bool _disposed;
    public string GuardId => "ClipboardGuard";
    /// <summary>
    /// IStrictModeGuard entry point. It behaves exactly like UpdatePolicy, including the log line.
    /// </summary>
    public void ApplyStrictMode(bool strict) => UpdatePolicy(strict);

    /// <summary>현재 응답 정책. <c>UpdatePolicy</c>로 런타임 전환 시 다음 감지부터 적용됩니다.</summary>
    public bool StrictMode
    {
        get { lock (_stateLock) { return _strictMode; } }
    }

    public ClipboardGuard(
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
        _logger = logger.ForContext<ClipboardGuard>();
        _strictMode = initialStrictMode;
    }

    /// <summary>응답 정책을 런타임에 교체합니다(strict ↔ notify-only). 다음 감지부터 적용됩니다.</summary>
    public void UpdatePolicy(bool strictMode)
    {
        lock (_stateLock)
        {
            _strictMode = strictMode;
        }
        _logger.Information("ClipboardGuard strictMode={Strict}로 교체", strictMode);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Starting after dispose throws. Stopping after dispose does not.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A second start is a no-op, so events never arrive through two subscriptions.
        if (_started)
            return Task.CompletedTask;

        // The subscription is created on each start and disposed on stop, so a restart subscribes
        // again.
        _subscription = _sensorBus.Events
            .OfType<ClipboardChangedRawEvent>()
            .Subscribe(OnClipboardChanged);

        _started = true;
        _logger.Information("ClipboardGuard 시작 (strict={Strict})", StrictMode);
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
        // The flag is set before stopping, so a second dispose returns at once even if StopAsync
        // threw.
        _disposed = true;

        try
        {
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "ClipboardGuard: Dispose 중 StopAsync 실패");
        }
    }

    /// <summary>async void: every exception is caught inside, so none reaches the thread pool.</summary>
    private async void OnClipboardChanged(ClipboardChangedRawEvent evt)
    {
        try
        {
            bool strict;
            // The flag is copied once under the lock. A policy change during this event applies
            // from the next event.
            lock (_stateLock)
            {
                strict = _strictMode;
            }
            if (!strict)
                return;

            // Only the kind, length and time are carried. ContentLength passes through as null
            // when the sensor gave none.
            var payload = new ClipboardBlockedPayload(evt.Kind, evt.ContentLength, evt.Timestamp);
            // Each event gets a fresh id: 32 hex digits without hyphens.
            var rpc = RpcEnvelopeExtensions.WithParams(Guid.NewGuid().ToString("N"), "event", EventMethod, payload, RpcEnvelopeExtensions.CamelCaseOptions);
            // Publishing is not tied to any token, so StopAsync does not cancel a publish already
            // in flight.
            await _eventBus.PublishAsync(rpc, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "ClipboardGuard: 처리 실패 kind={Kind}", evt.Kind);
        }
    }

    public sealed record ClipboardBlockedPayload(
        string Kind,
        int? ContentLength,
        DateTimeOffset Timestamp);
}
