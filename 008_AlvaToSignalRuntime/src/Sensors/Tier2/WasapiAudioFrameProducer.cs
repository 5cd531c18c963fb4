using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Serilog;

namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>
/// Event-driven shared-mode WASAPI capture of the default communications microphone, converted
/// by the audio engine to 16 kHz mono 16-bit PCM and cut into 20 ms chunks of 320 samples.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WasapiAudioFrameProducer : IAudioFrameProducer
{
    /// <summary>Target sample rate of every chunk.</summary>
    public const int TargetSampleRate = 16_000;

    /// <summary>Samples per chunk: 20 ms at 16 kHz.</summary>
    public const int ChunkSamples = 320;

    private const int AccessDeniedHResult = unchecked((int)0x80070005);

    private readonly ILogger _logger;
    private readonly object _gate = new();
    private readonly short[] _pending = new short[ChunkSamples];
    private WasapiCapture? _capture;
    private int _pendingCount;
    private bool _formatMismatchLogged;
    private volatile bool _isStarted;

    /// <summary>Creates a stopped producer.</summary>
    public WasapiAudioFrameProducer(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<WasapiAudioFrameProducer>();
    }

    /// <inheritdoc />
    public event EventHandler<AudioChunk>? ChunkAvailable;

    /// <inheritdoc />
    public bool IsStarted => _isStarted;

    /// <summary>Endpoint id of the microphone opened by the last successful start.</summary>
    public string? CurrentCheckinDeviceId { get; private set; }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_capture is not null) return Task.CompletedTask;
            using var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            var capture = new WasapiCapture(device, useEventSync: true, audioBufferMillisecondsLength: 20)
            {
                WaveFormat = new WaveFormat(TargetSampleRate, 16, 1)
            };
            try
            {
                capture.DataAvailable += OnDataAvailable;
                capture.RecordingStopped += OnRecordingStopped;
                capture.StartRecording();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex.HResult == AccessDeniedHResult)
            {
                capture.Dispose();
                throw new MicPermissionDeniedException(ex);
            }
            catch
            {
                capture.Dispose();
                throw;
            }
            _capture = capture;
            _pendingCount = 0;
            CurrentCheckinDeviceId = device.ID;
            _isStarted = true;
            _logger.Information("WASAPI check-in capture started {Rate} Hz", TargetSampleRate);
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync()
    {
        WasapiCapture? capture;
        lock (_gate)
        {
            capture = _capture;
            _capture = null;
            _isStarted = false;
        }
        if (capture is null) return Task.CompletedTask;
        capture.DataAvailable -= OnDataAvailable;
        capture.RecordingStopped -= OnRecordingStopped;
        capture.StopRecording();
        capture.Dispose();
        return Task.CompletedTask;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        List<short[]> ready = [];
        lock (_gate)
        {
            if (_capture is not { } capture || !ReferenceEquals(sender, capture)) return;
            var format = capture.WaveFormat;
            // Chunks leave only in the target format; anything else is dropped and logged once.
            if (format.SampleRate != TargetSampleRate || format.BitsPerSample != 16 || format.Channels != 1)
            {
                if (!_formatMismatchLogged)
                {
                    _formatMismatchLogged = true;
                    _logger.Warning("WASAPI capture format {Rate} Hz {Bits} bit {Channels} ch is not the target; chunks dropped",
                        format.SampleRate, format.BitsPerSample, format.Channels);
                }
                return;
            }
            for (var offset = 0; offset + 1 < e.BytesRecorded; offset += 2)
            {
                _pending[_pendingCount++] = BitConverter.ToInt16(e.Buffer, offset);
                if (_pendingCount == ChunkSamples)
                {
                    ready.Add(_pending.ToArray());
                    _pendingCount = 0;
                }
            }
        }
        foreach (var samples in ready)
        {
            ChunkAvailable?.Invoke(this, new AudioChunk(samples, TargetSampleRate));
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // A capture that ends on its own (device removed, access revoked) reports not started.
        _isStarted = false;
        if (e.Exception is not null)
        {
            _logger.Warning(e.Exception, "WASAPI check-in capture stopped");
        }
    }

    /// <inheritdoc />
    public void Dispose() => StopAsync().GetAwaiter().GetResult();
}
