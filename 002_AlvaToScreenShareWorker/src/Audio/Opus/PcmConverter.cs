using System.Runtime.InteropServices;

namespace AlvaTo.ScreenShare.Worker.Audio.Opus;

/// <summary>
/// Loopback / 마이크 캡처의 raw PCM (원본 SampleRate × bitsPerSample) 을
/// Opus mono 48 kHz 16-bit signed (Opus native input) 로 변환.
/// - 입력: float32 또는 int16, N-channel, M Hz
/// - 출력: int16, 1 channel, 48 kHz
/// 단순 선형 보간 resampler — 음질보다 정합성 우선.
/// </summary>
public static class PcmConverter
{
    private const int OpusSampleRate = 48000;

    /// <summary>float32 PCM → int16 [-32768..32767].</summary>
    public static short[] Float32ToInt16(ReadOnlySpan<byte> floatBytes)
    {
        // Float32 samples are 4 bytes each, so a partial trailing sample is rejected rather than
        // truncated.
        if (floatBytes.Length % 4 != 0)
        {
            throw new ArgumentException("float32 stride 와 맞지 않는 byte 길이", nameof(floatBytes));
        }
        var floats = MemoryMarshal.Cast<byte, float>(floatBytes);
        var result = new short[floats.Length];
        for (var i = 0; i < floats.Length; i++)
        {
            // Scaling by 32768 maps 1.0 to 32768, which is then clamped to 32767; -1.0 maps
            // exactly to -32768.
            var scaled = floats[i] * 32768f;
            if (scaled > 32767f) scaled = 32767f;
            else if (scaled < -32768f) scaled = -32768f;
            // The cast truncates toward zero, so 0.5/32768 above a step rounds down.
            result[i] = (short)scaled;
        }
        return result;
    }

    /// <summary>Stereo interleaved L/R → mono (단순 평균).</summary>
    public static short[] DownmixStereoToMono(ReadOnlySpan<short> interleaved)
    {
        if (interleaved.Length % 2 != 0)
        {
            throw new ArgumentException("stereo 는 짝수 샘플이어야 함", nameof(interleaved));
        }
        var frames = interleaved.Length / 2;
        var mono = new short[frames];
        for (var i = 0; i < frames; i++)
        {
            var l = (int)interleaved[i * 2];
            var r = (int)interleaved[(i * 2) + 1];
            // Summing in int avoids short overflow: 32767 + 32767 = 65534, halved to 32767.
            mono[i] = (short)((l + r) / 2);
        }
        return mono;
    }

    /// <summary>
    /// 임의 sampleRate mono int16 → 48 kHz mono int16.
    /// 선형 보간 — 정확도보다 빠른 함수. (cutoff 가 sampleRate/2 보다 높으면 aliasing 발생 가능하지만
    /// WASAPI 디폴트 48 kHz 환경에선 무시 가능.)
    /// </summary>
    public static short[] ResampleMonoTo48k(ReadOnlySpan<short> mono, int sampleRate)
    {
        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate, "sampleRate 는 양수여야 함.");
        }
        if (mono.Length == 0)
        {
            return [];
        }
        if (sampleRate == OpusSampleRate)
        {
            return mono.ToArray();
        }

        // Output length scales by 48000/sampleRate, e.g. 441 samples at 44100 Hz give 480; at
        // least one sample is always produced.
        var outputLen = Math.Max(1, (int)Math.Round(mono.Length * (double)OpusSampleRate / sampleRate));
        var result = new short[outputLen];

        // A single input sample has no neighbour to interpolate with, so it is repeated across the
        // whole output.
        if (mono.Length == 1)
        {
            Array.Fill(result, mono[0]);
            return result;
        }

        // At 44100 Hz the ratio is 0.91875, so output sample 10 reads input position 9.1875.
        var ratio = sampleRate / (double)OpusSampleRate; // 입력 인덱스가 출력 1 sample 당 증가하는 양
        for (var i = 0; i < outputLen; i++)
        {
            var srcPos = i * ratio;
            var floorIdx = (int)Math.Floor(srcPos);
            // Positions at or past the last input sample have no right neighbour and hold the last
            // value.
            if (floorIdx >= mono.Length - 1)
            {
                result[i] = mono[^1];
                continue;
            }
            var frac = srcPos - floorIdx;
            var a = mono[floorIdx];
            var b = mono[floorIdx + 1];
            var interpolated = a + ((b - a) * frac);
            // Rounding and clamping keep the interpolated value inside the int16 range before the
            // cast.
            result[i] = (short)Math.Clamp(Math.Round(interpolated), short.MinValue, short.MaxValue);
        }
        return result;
    }

    /// <summary>
    /// 통합 — 한 번의 호출로 원본 (bitsPerSample 16/32 + N ch + sampleRate M) → 48 kHz mono int16.
    /// </summary>
    public static short[] ConvertToMono48k(ReadOnlySpan<byte> samples, int bitsPerSample, int channels, int sampleRate)
    {
        // Channel count is checked before the sample-format conversion, so unsupported layouts
        // fail without converting.
        if (channels is not (1 or 2))
        {
            throw new NotSupportedException($"channels={channels} 는 지원되지 않음 (mono/stereo 만).");
        }

        short[] int16Samples = bitsPerSample switch
        {
            32 => Float32ToInt16(samples),
            16 => MemoryMarshal.Cast<byte, short>(samples).ToArray(),
            _ => throw new NotSupportedException($"bitsPerSample={bitsPerSample} 지원 안 함 (16/32 만).")
        };

        var mono = channels == 1 ? int16Samples : DownmixStereoToMono(int16Samples);
        return ResampleMonoTo48k(mono, sampleRate);
    }
}
