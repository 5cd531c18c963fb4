using System.Reactive.Subjects;
using AlvaTo.SignalRuntime.Core;
using Serilog;

namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>
/// Sound detection sensor: reads microphone chunks from an <see cref="IAudioFrameProducer"/> and
/// publishes, per chunk, a <see cref="VoiceActivityRawEvent"/> (RMS of the samples in [-1, 1])
/// and, once the analyser has enough history, an <see cref="AudioSpectrumRawEvent"/>.
/// A producer that cannot start (no device, access denied, not Windows) is released again and its
/// exception reaches the caller; the sensor then stays idle and publishes nothing.
/// </summary>
public sealed class AudioAnalyzerSensor : ISensor, IAsyncDisposable
{
    private readonly Func<IAudioFrameProducer> _producerFactory;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    private readonly Subject<RawEvent> _events = new();
    private readonly ByteSpectrumAnalyzer _spectrum = new();
    private readonly object _gate = new();
    private IAudioFrameProducer? _producer;
    private bool _disposed;

    /// <param name="producerFactory">Creates the microphone source for each start.</param>
    /// <param name="logger">Serilog logger.</param>
    /// <param name="timeProvider">Clock stamping the events; the system clock when null.</param>
    public AudioAnalyzerSensor(Func<IAudioFrameProducer> producerFactory, ILogger logger, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(producerFactory);
        ArgumentNullException.ThrowIfNull(logger);
        _producerFactory = producerFactory;
        _logger = logger.ForContext<AudioAnalyzerSensor>();
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public IObservable<RawEvent> Events => _events;

    /// <summary>Creates and starts a producer; a started sensor ignores further starts.</summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        IAudioFrameProducer producer;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_producer is not null) return;
            producer = _producerFactory();
            producer.ChunkAvailable += OnChunk;
            _producer = producer;
        }

        try
        {
            await producer.StartAsync(cancellationToken).ConfigureAwait(false);
            _logger.Information("AudioAnalyzerSensor started");
        }
        catch
        {
            lock (_gate)
            {
                if (ReferenceEquals(_producer, producer)) _producer = null;
            }

            Release(producer);
            throw;
        }
    }

    /// <summary>Stops and releases the producer; stopping a stopped sensor does nothing.</summary>
    public async Task StopAsync()
    {
        IAudioFrameProducer? producer;
        lock (_gate)
        {
            producer = _producer;
            _producer = null;
            _spectrum.Reset();
        }

        if (producer is null) return;
        producer.ChunkAvailable -= OnChunk;
        try
        {
            await producer.StopAsync().ConfigureAwait(false);
        }
        finally
        {
            Release(producer);
        }

        _logger.Information("AudioAnalyzerSensor stopped");
    }

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }

        try
        {
            await StopAsync().ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                _events.OnCompleted();
                _events.Dispose();
            }
        }
    }

    private void OnChunk(object? sender, AudioChunk chunk)
    {
        lock (_gate)
        {
            // Late chunks of a producer already stopped or replaced are dropped.
            if (_disposed || !ReferenceEquals(sender, _producer) || chunk.Pcm16 is not { Length: > 0 } samples) return;
            var now = _time.GetUtcNow();
            double squareSum = 0;
            foreach (var sample in samples)
            {
                var value = sample / 32768.0;
                squareSum += value * value;
            }

            _events.OnNext(new VoiceActivityRawEvent(now, Math.Sqrt(squareSum / samples.Length)));
            if (_spectrum.Observe(chunk) is { } spectrum) _events.OnNext(spectrum with { Timestamp = now });
        }
    }

    private void Release(IAudioFrameProducer producer)
    {
        producer.ChunkAvailable -= OnChunk;
        try
        {
            producer.Dispose();
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "AudioAnalyzerSensor producer dispose failed");
        }
    }
}
