/*
 * Runs one microphone capture producer at a time and exposes its level samples and spectrum RMS to
 * check-in polling. StartAsync builds a producer from the factory, subscribes OnChunk, and starts
 * it outside the lock, marking it Ready only if it is still the current producer. OnChunk filters
 * chunks and feeds both the sample observation and the spectrum analyzer. Every reader first calls
 * RefreshAvailability, so a producer that stopped on its own drops out of Ready. StopAsync and
 * Dispose detach under the lock and then stop and dispose the producer outside it.
 */
using AlvaTo.SignalRuntime.Sensors.Tier2;
using Serilog;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace AlvaTo.Student.UI.Checkin.Sensors;

/// <summary>
/// 검증된 SharedEngine WASAPI producer 정책(Event-driven, 16 kHz/20 ms, target format 확인)을
/// 체크인 체험 창 수명에 맞춰 재사용한다.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class Win32VoiceLevelPort : IVoiceLevelPort, IDisposable
{
    private readonly ILogger _logger;
    private readonly Func<IAudioFrameProducer> _producerFactory;
    /// <summary>
    /// Guards the producer, handler, availability, spectrum fields and the disposed flag; chunk
    /// callbacks take it too.
    /// </summary>
    private readonly object _gate = new();
    private readonly ByteSpectrumAnalyzer _spectrum = new();
    private readonly VoiceSampleObservation _samples;
    private AudioSpectrumRawEvent? _lastSpectrum;
    /// <summary>
    /// Goes up by one for each new spectrum and returns to 0 when the producer is detached.
    /// </summary>
    private long _spectrumSequence;
    private IAudioFrameProducer? _producer;
    private EventHandler<AudioChunk>? _chunkHandler;
    private DeviceAvailability _availability = DeviceAvailability.Unknown;
    private bool _disposed;

    public Win32VoiceLevelPort(
        ILogger logger,
        Func<IAudioFrameProducer>? producerFactory = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<Win32VoiceLevelPort>();
        _producerFactory = producerFactory ?? (() => new WasapiAudioFrameProducer(_logger));
        _samples = new VoiceSampleObservation(timeProvider);
    }

    public DeviceAvailability Availability { get { lock (_gate) { RefreshAvailability(); return _availability; } } }
    public bool IsAvailable => Availability == DeviceAvailability.Ready;
    /// <summary>
    /// Gives null unless the port is Ready and the producer is the WASAPI type, so a
    /// factory-supplied producer of another type always reports no device id.
    /// </summary>
    public string? CurrentCheckinDeviceId { get { lock (_gate) { RefreshAvailability(); return _availability == DeviceAvailability.Ready ? (_producer as WasapiAudioFrameProducer)?.CurrentCheckinDeviceId : null; } } }
    public double CurrentRms => _samples.CurrentRms;

    /// <summary>
    /// The caller passes the last sequence it saw. This returns true only for a newer spectrum: a
    /// caller holding 0 while the counter is 3 gets the RMS and sequence 3, and a repeat call with
    /// 3 gets false.
    /// </summary>
    public bool TryReadSpectrum(ref long sequence, out double rms)
    {
        lock (_gate)
        {
            RefreshAvailability();
            rms = 0;
            if (_availability != DeviceAvailability.Ready || _lastSpectrum is null || sequence >= _spectrumSequence) { return false; }
            sequence = _spectrumSequence;
            rms = _lastSpectrum.ByteRms;
            return true;
        }
    }

    public bool HasRecentSample(TimeSpan maxAge)
    {
        lock (_gate)
        {
            RefreshAvailability();
            return _availability == DeviceAvailability.Ready && _samples.HasRecentSample(maxAge);
        }
    }

    public bool HasSampleCoverage(TimeSpan minimumSpan)
    {
        lock (_gate)
        {
            RefreshAvailability();
            return _availability == DeviceAvailability.Ready && _samples.HasSampleCoverage(minimumSpan);
        }
    }

    public bool TryReadSample(ref long lastSequence, out double rms)
    {
        lock (_gate)
        {
            RefreshAvailability();
            rms = 0;
            return _availability == DeviceAvailability.Ready && _samples.TryReadSample(ref lastSequence, out rms);
        }
    }

    public async Task StartAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        (IAudioFrameProducer? Producer, EventHandler<AudioChunk>? Handler) old;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            RefreshAvailability();
            // An already-running producer is kept. Otherwise any stale producer is torn down
            // before a new one is made.
            if (_availability == DeviceAvailability.Ready) { return; }
            old = DetachProducer();
            _availability = DeviceAvailability.Unknown;
        }
        // Released outside the lock because stopping the producer is awaited.
        await ReleaseProducerAsync(old).ConfigureAwait(false);

        IAudioFrameProducer? producer = null;
        long generation;
        try
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // Another StartAsync installed a producer while the old one was being released, so
                // that one is left in place.
                if (_producer is not null) { return; }
                producer = _producerFactory();
                _producer = producer;
                generation = _samples.Start();
                // The handler captures this producer and its sample generation, so OnChunk can
                // reject chunks from a producer that has since been replaced.
                _chunkHandler = (_, chunk) => OnChunk(producer, generation, chunk);
                producer.ChunkAvailable += _chunkHandler;
            }
            // 장치 시작 대기 동안 체크인 상태 조회를 붙잡아 두지 않도록 lock 밖에서 수행한다.
            await producer.StartAsync(ct).ConfigureAwait(false);
            lock (_gate)
            {
                // A concurrent StopAsync or Dispose may have detached this producer during
                // startup; in that case its result is ignored.
                if (ReferenceEquals(_producer, producer))
                {
                    _availability = producer.IsStarted ? DeviceAvailability.Ready : DeviceAvailability.Unknown;
                }
            }
        }
        catch (Exception ex)
        {
            (IAudioFrameProducer? Producer, EventHandler<AudioChunk>? Handler) partial = default;
            lock (_gate)
            {
                // Only a producer that is still current is detached here. Otherwise partial stays
                // default and its release does nothing.
                if (ReferenceEquals(_producer, producer))
                {
                    partial = DetachProducer();
                    _availability = MapFailure(ex);
                }
            }
            await ReleaseProducerAsync(partial).ConfigureAwait(false);
            // Cancellation by the caller is rethrown. Other failures are logged and swallowed,
            // leaving the mapped state in Availability.
            if (ex is OperationCanceledException && ct.IsCancellationRequested) { throw; }
            _logger.Warning(ex, "체크인 마이크 시작 실패 — 재시도가 필요합니다");
        }
    }

    /// <summary>
    /// Accepts a chunk only from the current, started producer at the target sample rate with
    /// exactly one chunk of samples.
    /// </summary>
    private void OnChunk(IAudioFrameProducer producer, long generation, AudioChunk chunk)
    {
        lock (_gate)
        {
            // producer별 event 해제가 drain 대기 중 도착하던 late callback을 자연 차단한다.
            if (_disposed || !ReferenceEquals(_producer, producer) || !producer.IsStarted ||
                chunk.SampleRate != WasapiAudioFrameProducer.TargetSampleRate || chunk.Pcm16 is null || chunk.Pcm16.Length != WasapiAudioFrameProducer.ChunkSamples) { return; }
            _samples.TryObserve(generation, MemoryMarshal.AsBytes(chunk.Pcm16.AsSpan()), VoicePcmFormat.Pcm16);
            // The spectrum sequence only advances when the analyzer actually returns a spectrum
            // for this chunk.
            if (_spectrum.Observe(chunk) is { } spectrum)
            {
                _lastSpectrum = spectrum;
                _spectrumSequence++;
            }
        }
    }

    public async Task StopAsync()
    {
        (IAudioFrameProducer? Producer, EventHandler<AudioChunk>? Handler) old;
        lock (_gate)
        {
            old = DetachProducer();
            _availability = DeviceAvailability.Unknown;
        }
        await ReleaseProducerAsync(old).ConfigureAwait(false);
    }

    /// <summary>
    /// Can only lower Ready to Unknown, never raise it; only StartAsync sets Ready. Callers must
    /// hold _gate.
    /// </summary>
    private void RefreshAvailability()
    {
        if (_availability != DeviceAvailability.Ready) { return; }
        if (_producer?.IsStarted != true)
        {
            _samples.Stop();
            _availability = DeviceAvailability.Unknown;
        }
    }

    /// <summary>
    /// Clears every per-producer reading so no reader sees data from the old device. The producer
    /// and handler are returned so they can be released outside the lock.
    /// </summary>
    private (IAudioFrameProducer? Producer, EventHandler<AudioChunk>? Handler) DetachProducer()
    {
        var resources = (_producer, _chunkHandler);
        _producer = null;
        _chunkHandler = null;
        _samples.Stop();
        _spectrum.Reset();
        _lastSpectrum = null;
        _spectrumSequence = 0;
        return resources;
    }

    private async Task ReleaseProducerAsync((IAudioFrameProducer? Producer, EventHandler<AudioChunk>? Handler) resources)
    {
        if (resources.Producer is not { } producer) { return; }
        // Unsubscribing first stops further chunks. Dispose sits in finally so it runs even if
        // StopAsync throws.
        producer.ChunkAvailable -= resources.Handler!;
        try { await producer.StopAsync().ConfigureAwait(false); }
        catch (Exception ex) { _logger.Debug(ex, "체크인 마이크 정리 실패"); }
        finally
        {
            try { producer.Dispose(); }
            catch (Exception ex) { _logger.Debug(ex, "체크인 마이크 해제 실패"); }
        }
    }

    /// <summary>
    /// Permission errors map to Denied, COM errors are mapped by their HRESULT, and anything else
    /// becomes Unknown.
    /// </summary>
    private static DeviceAvailability MapFailure(Exception error) => error switch
    {
        MicPermissionDeniedException or UnauthorizedAccessException => DeviceAvailability.Denied,
        COMException comError => CameraErrorMapper.FromHResult(comError.HResult),
        _ => DeviceAvailability.Unknown,
    };

    public void Dispose()
    {
        // Only the first call goes on. Once the flag is set, StartAsync throws
        // ObjectDisposedException when it checks the flag.
        lock (_gate) { if (_disposed) { return; } _disposed = true; }
        // Blocks the calling thread until the producer has been stopped and disposed.
        StopAsync().GetAwaiter().GetResult();
    }
}
