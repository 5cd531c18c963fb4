namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>
/// Turns PCM chunks into the byte spectrum a browser AnalyserNode reports with its defaults
/// (2048-point FFT, Blackman window, smoothing 0.8, -100..-30 dB mapped to 0..255), and summarises
/// it as an <see cref="AudioSpectrumRawEvent"/>.
/// </summary>
public sealed class ByteSpectrumAnalyzer
{
    private const int FftSize = 2048;
    private const int BinCount = FftSize / 2;
    private const double Smoothing = 0.8;
    private const double MinDecibels = -100;
    private const double MaxDecibels = -30;
    private const double SpeechLowHz = 300;
    private const double SpeechHighHz = 3400;

    private readonly double[] _window = new double[FftSize];
    private readonly double[] _smoothed = new double[BinCount];
    private readonly double[] _real = new double[FftSize];
    private readonly double[] _imaginary = new double[FftSize];
    private readonly double[] _history = new double[FftSize];
    private int _writeIndex;
    private int _filled;

    /// <summary>Creates an analyzer with an empty history.</summary>
    public ByteSpectrumAnalyzer()
    {
        for (var n = 0; n < FftSize; n++)
        {
            var phase = 2 * Math.PI * n / FftSize;
            // Blackman window with coefficients 0.42, 0.5 and 0.08 over one full period of
            // FftSize.
            _window[n] = 0.42 - 0.5 * Math.Cos(phase) + 0.08 * Math.Cos(2 * phase);
        }
    }

    /// <summary>
    /// Adds one chunk; returns the spectrum summary once 2048 samples have been seen, else null.
    /// </summary>
    public AudioSpectrumRawEvent? Observe(AudioChunk chunk)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        foreach (var sample in chunk.Pcm16)
        {
            _history[_writeIndex] = sample / 32768.0;
            // Ring buffer: after each write, _writeIndex points at the oldest sample. A chunk
            // longer than 2048 keeps only its last 2048 samples.
            _writeIndex = (_writeIndex + 1) % FftSize;
        }
        // Capped at FftSize, so long runs cannot overflow the counter.
        _filled = Math.Min(FftSize, _filled + chunk.Pcm16.Length);
        // With no usable sample rate, the history is still updated but no summary is produced.
        if (_filled < FftSize || chunk.SampleRate <= 0) return null;

        for (var n = 0; n < FftSize; n++)
        {
            // Reading from _writeIndex orders the window from oldest to newest sample.
            _real[n] = _history[(_writeIndex + n) % FftSize] * _window[n];
            _imaginary[n] = 0;
        }
        Fft(_real, _imaginary);

        double squareSum = 0, totalEnergy = 0, speechEnergy = 0;
        var binHz = (double)chunk.SampleRate / FftSize;
        for (var k = 0; k < BinCount; k++)
        {
            var magnitude = Math.Sqrt(_real[k] * _real[k] + _imaginary[k] * _imaginary[k]) / FftSize;
            _smoothed[k] = Smoothing * _smoothed[k] + (1 - Smoothing) * magnitude;
            // A smoothed magnitude of 0 gives -Infinity dB, which maps to level 0 below.
            var decibels = 20 * Math.Log10(_smoothed[k]);
            var level = double.IsFinite(decibels)
                ? Math.Clamp(Math.Floor(255 / (MaxDecibels - MinDecibels) * (decibels - MinDecibels)), 0, 255)
                : 0;
            squareSum += level * level;
            var energy = _smoothed[k] * _smoothed[k];
            totalEnergy += energy;
            // At 48000 Hz a bin is 23.4375 Hz wide, so bins 13 through 145 (about 305–3398 Hz)
            // count as speech.
            if (k * binHz >= SpeechLowHz && k * binHz <= SpeechHighHz) speechEnergy += energy;
        }
        return new AudioSpectrumRawEvent(
            DateTimeOffset.UtcNow,
            Math.Sqrt(squareSum / BinCount),
            totalEnergy > 0 ? speechEnergy / totalEnergy : 0);
    }

    /// <summary>Forgets the sample history and the smoothing state.</summary>
    public void Reset()
    {
        Array.Clear(_history);
        Array.Clear(_smoothed);
        _writeIndex = 0;
        _filled = 0;
    }

    /// <summary>In-place iterative radix-2 FFT.</summary>
    private static void Fft(double[] re, double[] im)
    {
        var n = re.Length;
        // Bit-reversal permutation. The index arithmetic needs n to be a power of two, which 2048
        // is.
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (var length = 2; length <= n; length <<= 1)
        {
            var angle = -2 * Math.PI / length;
            for (var start = 0; start < n; start += length)
            {
                for (var k = 0; k < length / 2; k++)
                {
                    var wr = Math.Cos(angle * k);
                    var wi = Math.Sin(angle * k);
                    var a = start + k;
                    var b = a + length / 2;
                    var tr = re[b] * wr - im[b] * wi;
                    var ti = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - tr;
                    im[b] = im[a] - ti;
                    re[a] += tr;
                    im[a] += ti;
                }
            }
        }
    }
}
