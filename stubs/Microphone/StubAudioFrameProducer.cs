// Stand-in for the microphone (WasapiAudioFrameProducer: WASAPI capture, Windows only). Delivers the
// same 20 ms chunks of 320 samples at 16 kHz, read in a loop from the 16-bit mono 16 kHz PCM WAV file
// named by ALVATO_MIC_STUB_WAV, or silence when that is unset.
using AlvaTo.SignalRuntime.Sensors.Tier2;

namespace AlvaTo.Stubs.Microphone;

/// <summary>Microphone stand-in: PCM chunks from a WAV file or silence, every 20 ms.</summary>
public sealed class StubAudioFrameProducer : IAudioFrameProducer
{
    /// <summary>Environment variable naming the WAV file to play.</summary>
    private const string WavFileVariable = "ALVATO_MIC_STUB_WAV";

    private const int SampleRate = 16_000;
    private const int ChunkSamples = 320;
    private const int WavHeaderBytes = 44;

    private readonly object _gate = new();
    private short[] _samples = [];
    private int _position;
    private Timer? _timer;

    /// <inheritdoc />
    public event EventHandler<AudioChunk>? ChunkAvailable;

    /// <inheritdoc />
    public bool IsStarted { get; private set; }

    /// <summary>Reads the WAV file, if any, and starts the 20 ms chunk timer.</summary>
    public Task StartAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (IsStarted) return Task.CompletedTask;
            var path = Environment.GetEnvironmentVariable(WavFileVariable);
            if (!string.IsNullOrWhiteSpace(path))
            {
                var bytes = File.ReadAllBytes(path);
                _samples = new short[Math.Max(0, bytes.Length - WavHeaderBytes) / 2];
                Buffer.BlockCopy(bytes, WavHeaderBytes, _samples, 0, _samples.Length * 2);
            }

            _position = 0;
            _timer = new Timer(_ => OnTick(), null, TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(20));
            IsStarted = true;
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
            IsStarted = false;
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    private void OnTick()
    {
        var chunk = new short[ChunkSamples];
        lock (_gate)
        {
            if (!IsStarted) return;
            for (var i = 0; i < ChunkSamples && _samples.Length > 0; i++)
            {
                chunk[i] = _samples[_position];
                _position = (_position + 1) % _samples.Length;
            }
        }

        ChunkAvailable?.Invoke(this, new AudioChunk(chunk, SampleRate));
    }
}
