using System.Reactive.Linq;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier1;
using Microsoft.Extensions.Hosting;
using Serilog;
using System.Security.Cryptography;
using System.Text;

namespace AlvaTo.Service.Guards.Usb;

/// <summary>
/// Same lifecycle as the other guards, but only insertions are blocked, and failures log a hashed
/// device ID instead of the raw one.
/// </summary>
public sealed class UsbGuard : IHostedService, IAsyncDisposable, IStrictModeGuard
{
    public const string EventMethod = NativeGuardEventMethods.UsbBlocked;

    private readonly ISensorBus _sensorBus;
    private readonly IEventBus _eventBus;
    private readonly ILogger _logger;
    private readonly object _stateLock = new();
    private bool _strictMode;

    private IDisposable? _subscription;
    private int _blockCount;
    private bool _started;
    private bool _disposed;
    public string GuardId => "UsbGuard";
    public void ApplyStrictMode(bool strict) => UpdatePolicy(strict);

    /// <summary>정책 판정으로 차단한 누적 건수 (strict 모드에서만 증가). 테스트·상태 진단용.</summary>
    public int BlockCount => Volatile.Read(ref _blockCount);

    /// <summary>현재 응답 정책. <c>UpdatePolicy</c>로 런타임 전환 시 다음 감지부터 적용됩니다.</summary>
    public bool StrictMode
    {
        get { lock (_stateLock) { return _strictMode; } }
    }

    public UsbGuard(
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
        _logger = logger.ForContext<UsbGuard>();
        _strictMode = initialStrictMode;
    }

    /// <summary>
    /// 응답 정책을 런타임에 교체합니다(strict ↔ notify-only). 설정(<c>EnforcementSettings</c>) 변경을
    /// 감시기에 반영하는 진입점입니다. 감시 루프는 유지되고, 다음 감지(<see cref="OnUsbEvent"/>)부터
    /// 새 정책이 적용됩니다(첫 진입 시점 의미론 — 이미 진행 중인 처리에는 영향 없음).
    /// </summary>
    public void UpdatePolicy(bool strictMode)
    {
        lock (_stateLock)
        {
            _strictMode = strictMode;
        }
        _logger.Information("UsbGuard strictMode={Strict}로 교체", strictMode);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started)
            return Task.CompletedTask;

        // Only UsbDeviceRawEvent items pass this filter. Each one reaches OnUsbEvent on whatever
        // thread the sensor bus emits it on.
        _subscription = _sensorBus.Events
            .OfType<UsbDeviceRawEvent>()
            .Subscribe(OnUsbEvent);

        _started = true;
        _logger.Information("UsbGuard 시작 (strict={Strict})", StrictMode);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (!_started)
            return Task.CompletedTask;

        // Disposing the subscription stops new events from arriving. Handlers that are already
        // running still finish.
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
            _logger.Warning(ex, "UsbGuard: Dispose 중 StopAsync 실패");
        }
    }

    private async void OnUsbEvent(UsbDeviceRawEvent evt)
    {
        try
        {
            // 정책 조회는 옵저버 스레드에서 한 번만(스냅샷) — 감지↔설정 레이스 방지(SRP).
            bool strict;
            lock (_stateLock)
            {
                strict = _strictMode;
            }
            if (!UsbGuardPolicy.ShouldBlock(evt, strict))
                return;

            // Interlocked pairs with the Volatile.Read in BlockCount, so concurrent handlers never
            // lose an increment.
            Interlocked.Increment(ref _blockCount);
            var payload = new UsbBlockedPayload(
                evt.DeviceId,
                evt.FriendlyName,
                evt.Vid,
                evt.Pid,
                evt.Timestamp);
            // Each event gets a fresh id in "N" format: 32 hex digits with no hyphens.
            var rpc = RpcEnvelopeExtensions.WithParams(Guid.NewGuid().ToString("N"), "event", EventMethod, payload, RpcEnvelopeExtensions.CamelCaseOptions);
            await _eventBus.PublishAsync(rpc, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The raw device ID is kept out of the log; only its short fingerprint appears.
            _logger.Warning(ex, "UsbGuard: 처리 실패 deviceHash={DeviceHash}", DeviceIdFingerprintForLog(evt.DeviceId));
        }
    }

    /// <summary>
    /// Returns the first 6 bytes of the SHA-256 of the trimmed UTF-8 ID as 12 lowercase hex
    /// characters (6 bytes × 2). Null or whitespace input gives "none".
    /// </summary>
    private static string DeviceIdFingerprintForLog(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return "none";
        // Trimmed so that IDs differing only in surrounding spaces get the same fingerprint.
        var id = deviceId.Trim();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(id));
        return Convert.ToHexString(bytes, 0, 6).ToLowerInvariant();
    }

    public sealed record UsbBlockedPayload(
        string DeviceId,
        string FriendlyName,
        string? Vid,
        string? Pid,
        DateTimeOffset Timestamp);
}

/// <summary>USB strict-mode 차단 여부를 순수하게 판정합니다 — IO·부수효과 없음(SRP).</summary>
public static class UsbGuardPolicy
{
    /// <summary>
    /// 삽입(<see cref="UsbDeviceRawEvent.Inserted"/>)이면서 strict 모드일 때만 차단합니다.
    /// <see cref="UsbGuard.UpdatePolicy"/>로 런타임에 정책이 전환되면 다음 감지부터
    /// <paramref name="strictMode"/> 인자에 새 값이 전달됩니다.
    /// </summary>
    /// <param name="evt">USB 디바이스 raw 이벤트(장치 식별·삽입 플래그 포함).</param>
    /// <param name="strictMode"><c>true</c>면 차단 정책, <c>false</c>면 감지만(로그) 정책.</param>
    public static bool ShouldBlock(UsbDeviceRawEvent evt, bool strictMode)
    {
        ArgumentNullException.ThrowIfNull(evt);
        if (!strictMode)
            return false;
        // Removal events never block, even in strict mode.
        return evt.Inserted;
    }
}
