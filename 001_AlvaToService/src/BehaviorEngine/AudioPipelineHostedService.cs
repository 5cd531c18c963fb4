using System;
using System.Threading;
using System.Threading.Tasks;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier2;
using Microsoft.Extensions.Hosting;
using Serilog;
using System.Runtime.Versioning;

namespace AlvaTo.Service.BehaviorEngine;

/// <summary>
/// 마이크 파이프라인 수명 관리자.
///
/// <para><b>WHAT</b>: 마이크 분석 consent가 허용된 경우에만 소리 감지 센서(<see cref="AudioAnalyzerSensor"/>)를
/// 센서 버스에 등록/기동하고, 종료 시 정지(Stop → Dispose)시키는
/// <see cref="IHostedService"/>/<see cref="IAsyncDisposable"/> 어댑터.</para>
///
/// <para><b>HOW</b>: <see cref="StartAsync"/>는 <see cref="ISensorBus.Add"/> 후 센서의 StartAsync를 호출하되,
/// 예외는 Warning 로그로 남기고 호스트로 전파하지 않는다.
/// <see cref="StopAsync"/>/<see cref="DisposeAsync"/>는 센서를 정지한 뒤 해제한다.</para>
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class AudioPipelineHostedService : IHostedService, IAsyncDisposable, IConsentSensitivePipeline
{
    private readonly ISensorBus _sensorBus;
    private readonly ConsentGate _consent;
    private readonly AudioAnalyzerSensor _audioAnalyzer;
    private readonly ILogger _logger;
    private bool _started;
    private bool _onBus;
    private bool _disposed;

    public AudioPipelineHostedService(
        ISensorBus sensorBus,
        ConsentGate consent,
        AudioAnalyzerSensor audioAnalyzer,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(sensorBus);
        ArgumentNullException.ThrowIfNull(consent);
        ArgumentNullException.ThrowIfNull(audioAnalyzer);
        ArgumentNullException.ThrowIfNull(logger);

        _sensorBus = sensorBus;
        _consent = consent;
        _audioAnalyzer = audioAnalyzer;
        _logger = logger.ForContext<AudioPipelineHostedService>();
    }

    public ConsentPipelineKind Kind => ConsentPipelineKind.MicAnalysis;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Starting again after a start is a no-op.
        if (_started) return;

        // _started stays false here, so StopAsync does nothing and a later StartAsync checks
        // consent again.
        if (!_consent.IsMicAnalysisAllowed)
        {
            _logger.Warning("AudioPipeline: 마이크 분석 consent 미허용 — AudioAnalyzerSensor 기동 보류.");
            return;
        }

        // The sensor is added to the bus before its first start and stays there even if its start
        // fails or the pipeline stops, so a start after a stop does not add it twice.
        if (!_onBus) _sensorBus.Add(_audioAnalyzer);
        _onBus = true;

        try
        {
            await _audioAnalyzer.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (MicPermissionDeniedException ex)
        {
            // Windows 개인정보 설정에서 마이크 접근이 거부된 경우.
            _logger.Warning(ex, "AudioPipeline: Windows 마이크 권한 거부 — AudioAnalyzerSensor 비활성 상태로 진행.");
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "AudioPipeline: AudioAnalyzerSensor 기동 실패 — 이 센서는 비활성 상태.");
        }

        // Set even after a failed start, so StopAsync still asks the sensor to stop.
        _started = true;
        _logger.Information("AudioPipeline: 기동 완료.");
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (!_started) return;
        // Cleared before stopping, so a repeated or concurrent Stop after this point returns at
        // once.
        _started = false;

        try
        {
            await _audioAnalyzer.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "AudioPipeline: AudioAnalyzerSensor Stop 예외.");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Dispose runs its body only once. Later StartAsync calls throw ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;

        // Stop and dispose fail independently. Each exception is logged, and disposal still runs
        // after a failed stop.
        try { await StopAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { _logger.Warning(ex, "StopAsync 예외 (DisposeAsync)."); }

        try { await _audioAnalyzer.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) { _logger.Warning(ex, "AudioAnalyzerSensor DisposeAsync 예외."); }
    }
}
