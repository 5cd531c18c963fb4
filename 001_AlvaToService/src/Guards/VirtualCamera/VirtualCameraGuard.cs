using System.Reactive.Linq;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier1;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Guards.VirtualCamera;

/// <summary>
/// Hosted guard that turns virtual-camera sensor events into block events while strict mode is on.
/// With strict mode off, detections are dropped with no count and no event.
/// </summary>
public sealed class VirtualCameraGuard : IHostedService, IAsyncDisposable, IStrictModeGuard
{
    /// <summary>
    /// Method name that clients receive in the event envelope, so renaming it changes the wire
    /// contract.
    /// </summary>
    public const string EventMethod = NativeGuardEventMethods.VirtualCameraDetected;

    private readonly ISensorBus _sensorBus;
    private readonly IEventBus _eventBus;
    private readonly ILogger _logger;
    private readonly object _stateLock = new();
    private bool _strictMode;

    private IDisposable? _subscription;
    private int _blockCount;
    private bool _started;
    private bool _disposed;
    public string GuardId => "VirtualCameraGuard";
    /// <summary>
    /// Routed through UpdatePolicy, so a switch made through IStrictModeGuard is logged the same
    /// way as a direct call.
    /// </summary>
    public void ApplyStrictMode(bool strict) => UpdatePolicy(strict);

    /// <summary>정책 판정으로 차단한 누적 건수 (strict 모드에서만 증가). 테스트·상태 진단용.</summary>
    public int BlockCount => Volatile.Read(ref _blockCount);

    /// <summary>현재 응답 정책. <c>UpdatePolicy</c>로 런타임 전환 시 다음 감지부터 적용됩니다.</summary>
    public bool StrictMode
    {
        get { lock (_stateLock) { return _strictMode; } }
    }

    public VirtualCameraGuard(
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
        _logger = logger.ForContext<VirtualCameraGuard>();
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
        _logger.Information("VirtualCameraGuard strictMode={Strict}로 교체", strictMode);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A disposed guard cannot be restarted. A second start while running is a no-op and never
        // adds a second subscription.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started)
            return Task.CompletedTask;

        _subscription = _sensorBus.Events
            .OfType<VirtualCameraDetectedRawEvent>()
            .Subscribe(OnDetected);

        _started = true;
        _logger.Information("VirtualCameraGuard 시작 (strict={Strict})", StrictMode);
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
        // Set before stopping, so a repeated dispose returns at once even if the first StopAsync
        // threw.
        _disposed = true;

        try
        {
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "VirtualCameraGuard: Dispose 중 StopAsync 실패");
        }
    }

    /// <summary>
    /// This is async void, so every exception must be caught inside it. One that escaped would be
    /// rethrown on the thread pool and can end the process.
    /// </summary>
    private async void OnDetected(VirtualCameraDetectedRawEvent evt)
    {
        try
        {
            // 정책 조회는 옵저버 스레드에서 한 번만(스냅샷) — 감지↔설정 레이스 방지(SRP).
            bool strict;
            lock (_stateLock)
            {
                strict = _strictMode;
            }
            if (!VirtualCameraGuardPolicy.ShouldBlock(evt, strict))
                return;

            // Counted before publishing, so BlockCount also includes blocks whose publish later
            // fails.
            Interlocked.Increment(ref _blockCount);
            var payload = new VirtualCameraDetectedPayload(
                evt.DeviceName,
                evt.DeviceId,
                evt.MatchedPattern,
                evt.Timestamp);
            var rpc = RpcEnvelopeExtensions.WithParams(Guid.NewGuid().ToString("N"), "event", EventMethod, payload, RpcEnvelopeExtensions.CamelCaseOptions);
            // The publish is not tied to StopAsync. One already under way is not cancelled when
            // the guard stops.
            await _eventBus.PublishAsync(rpc, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "VirtualCameraGuard: 처리 실패 device={Device}", evt.DeviceName);
        }
    }

    public sealed record VirtualCameraDetectedPayload(
        string DeviceName,
        string DeviceId,
        string MatchedPattern,
        DateTimeOffset Timestamp);
}

/// <summary>가상 카메라 감지 이벤트에 대한 strict-mode 차단 여부를 순수하게 판정합니다 — IO·부수효과 없음(SRP).</summary>
public static class VirtualCameraGuardPolicy
{
    /// <summary>
    /// strict 모드일 때만 차단합니다. <see cref="VirtualCameraGuard.UpdatePolicy"/>로 런타임에 정책이 전환되면
    /// 다음 감지부터 <paramref name="strictMode"/> 인자에 새 값이 전달됩니다.
    /// evt 인자는 판정에 쓰지 않지만 null 방어 계약은 유지합니다.
    /// </summary>
    /// <param name="evt">가상 카메라 감지 raw 이벤트(판정에는 미사용).</param>
    /// <param name="strictMode"><c>true</c>면 차단 정책, <c>false</c>면 감지만(로그) 정책.</param>
    public static bool ShouldBlock(VirtualCameraDetectedRawEvent evt, bool strictMode)
    {
        ArgumentNullException.ThrowIfNull(evt);
        // The null check comes first, so a null event throws in either mode.
        if (!strictMode)
            return false;
        return true;
    }
}
