using System.Reactive.Linq;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier1;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Guards.RemoteControl;

/// <summary>
/// Blocks every remote-control detection while strict mode is on, whatever its kind.
/// </summary>
public sealed class RemoteControlGuard : IHostedService, IAsyncDisposable, IStrictModeGuard
{
    public const string EventMethod = NativeGuardEventMethods.RemoteControlDetected;

    private readonly ISensorBus _sensorBus;
    private readonly IEventBus _eventBus;
    private readonly ILogger _logger;
    private readonly object _stateLock = new();
    private bool _strictMode;

    private IDisposable? _subscription;
    private int _blockCount;
    private bool _started;
    private bool _disposed;
    public string GuardId => "RemoteControlGuard";
    public void ApplyStrictMode(bool strict) => UpdatePolicy(strict);

    /// <summary>정책 판정으로 차단한 누적 건수 (strict 모드에서만 증가). 테스트·상태 진단용.</summary>
    public int BlockCount => Volatile.Read(ref _blockCount);

    /// <summary>현재 응답 정책. <c>UpdatePolicy</c>로 런타임 전환 시 다음 감지부터 적용됩니다.</summary>
    public bool StrictMode
    {
        // Read under the same lock as the writes, so a caller sees the latest UpdatePolicy value.
        get { lock (_stateLock) { return _strictMode; } }
    }

    public RemoteControlGuard(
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
        _logger = logger.ForContext<RemoteControlGuard>();
        // The default of false means notify-only until UpdatePolicy or ApplyStrictMode switches
        // it.
        _strictMode = initialStrictMode;
    }

    /// <summary>
    /// 응답 정책을 런타임에 교체합니다(strict ↔ notify-only). 설정(<c>EnforcementSettings</c>) 변경을
    /// 감시기에 반영하는 진입점입니다. 감시 루프는 유지되고, 다음 감지(<see cref="OnDetected"/>)부터
    /// 새 정책이 적용됩니다(첫 진입 시점 의미론 — 이미 진행 중인 처리에는 영향 없음).
    /// </summary>
    public void UpdatePolicy(bool strictMode)
    {
        lock (_stateLock)
        {
            _strictMode = strictMode;
        }
        // Logged outside the lock, so a slow log write never holds up handlers waiting to read the
        // mode.
        _logger.Information("RemoteControlGuard strictMode={Strict}로 교체", strictMode);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started)
            return Task.CompletedTask;

        _subscription = _sensorBus.Events
            .OfType<RemoteControlDetectedRawEvent>()
            .Subscribe(OnDetected);

        _started = true;
        _logger.Information("RemoteControlGuard 시작 (strict={Strict})", StrictMode);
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
            // StopAsync completes synchronously and ignores its token, so passing None loses
            // nothing.
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "RemoteControlGuard: Dispose 중 StopAsync 실패");
        }
    }

    private async void OnDetected(RemoteControlDetectedRawEvent evt)
    {
        try
        {
            // 정책 조회는 옵저버 스레드에서 한 번만(스냅샷) — 감지↔설정 레이스 방지(SRP).
            bool strict;
            lock (_stateLock)
            {
                strict = _strictMode;
            }
            if (!RemoteControlGuardPolicy.ShouldBlock(evt, strict))
                return;

            Interlocked.Increment(ref _blockCount);
            var payload = new RemoteControlDetectedPayload(
                evt.Kind.ToString(),
                evt.Details,
                evt.Timestamp);
            var rpc = RpcEnvelopeExtensions.WithParams(Guid.NewGuid().ToString("N"), "event", EventMethod, payload, RpcEnvelopeExtensions.CamelCaseOptions);
            await _eventBus.PublishAsync(rpc, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The failure log records only the kind, never Details.
            _logger.Warning(ex, "RemoteControlGuard: 처리 실패 kind={Kind}", evt.Kind);
        }
    }

    public sealed record RemoteControlDetectedPayload(
        string Kind,
        string Details,
        DateTimeOffset Timestamp);
}

/// <summary>원격제어 감지 이벤트에 대한 strict-mode 차단 여부를 순수하게 판정합니다 — IO·부수효과 없음(SRP).</summary>
public static class RemoteControlGuardPolicy
{
    /// <summary>
    /// strict 모드일 때만 차단합니다. <see cref="RemoteControlGuard.UpdatePolicy"/>로 런타임에
    /// 정책이 전환되면 다음 감지부터 <paramref name="strictMode"/> 인자에 새 값이 전달됩니다.
    /// </summary>
    /// <param name="evt">원격제어 감지 raw 이벤트(종류·세부, 판정에는 미사용).</param>
    /// <param name="strictMode"><c>true</c>면 차단 정책, <c>false</c>면 감지만(로그) 정책.</param>
    public static bool ShouldBlock(RemoteControlDetectedRawEvent evt, bool strictMode)
    {
        ArgumentNullException.ThrowIfNull(evt);
        // Neither Kind nor Details affects the decision; the mode alone decides.
        return strictMode;
    }
}
