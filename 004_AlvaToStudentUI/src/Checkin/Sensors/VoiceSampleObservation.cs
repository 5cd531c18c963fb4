namespace AlvaTo.Student.UI.Checkin.Sensors;

using System.Buffers.Binary;

/// <summary>
/// 마이크 캡처 콜백이 넣은 표본의 신호 세기를 보관하고 모니터가 주기적으로 가장 최신 값을 꺼내는 교환 지점이다.
/// </summary>
public sealed class VoiceSampleObservation
{
    private readonly object _gate = new();
    private readonly TimeProvider _time;
    /// <summary>
    /// Start and Stop both bump the generation. A capture callback still holding an earlier number
    /// is therefore refused, so leftover audio never enters a new collection.
    /// </summary>
    private long _generation;
    private long _sequence;
    private double? _rms;
    private bool _running;
    /// <summary>
    /// Set only by the first sample accepted in a collection. It is the start point for measuring
    /// coverage.
    /// </summary>
    private long? _firstSampleTimestamp;
    private long? _lastSampleTimestamp;

    /// <summary>
    /// 생성 시간 공급자를 정한다. 주입하지 않으면 실제 시계를 쓴다.
    /// </summary>
    /// <param name="timeProvider">시간 공급자. null 이면 실제 시계.</param>
    public VoiceSampleObservation(TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// 최신 표본이 최대 경과보다 새것인지 본다.
    /// 오래된 표본을 새 수집 값으로 오인하는 경로를 막으려고 둔다.
    /// </summary>
    /// <param name="maxAge">허용할 최대 경과.</param>
    /// <returns>최신이면 참이다.</returns>
    public bool HasRecentSample(TimeSpan maxAge)
    {
        lock (_gate)
        {
            if (!_running
                || _lastSampleTimestamp is not { } observed
                || maxAge < TimeSpan.Zero)
            {
                return false;
            }

            // A negative elapsed time counts as not recent.
            var elapsed = _time.GetElapsedTime(observed);
            return elapsed >= TimeSpan.Zero && elapsed <= maxAge;
        }
    }

    /// <summary>
    /// 지정한 구간 동안 소리 측정이 실제로 이어졌는지 본다.
    ///
    /// 첫 표본과 마지막 표본 사이의 시간이 요구 기간에 못 미치면 충족하지 않은 것으로 본다.
    /// 단순 최신성만 확인하면 잠깐 들어온 표본만으로 통과로 볼 수 있어 경계 근거로 둘 수 없다.
    /// </summary>
    /// <param name="minimumSpan">요구할 최소 증거 기간.</param>
    /// <returns>지속 기준을 충족하면 참이다.</returns>
    public bool HasSampleCoverage(TimeSpan minimumSpan)
    {
        lock (_gate)
        {
            return _running
                && minimumSpan >= TimeSpan.Zero
                && _firstSampleTimestamp is { } first
                && _lastSampleTimestamp is { } latest
                && _time.GetElapsedTime(first, latest) >= minimumSpan;
        }
    }

    /// <summary>최근 표본의 신호 세기.</summary>
    public double CurrentRms
    {
        get
        {
            lock (_gate)
            {
                return _rms ?? 0;
            }
        }
    }

    /// <summary>수집을 시작하고 새 수집의 세대 번호를 돌려준다.</summary>
    /// <returns>새 수집의 세대 번호.</returns>
    public long Start()
    {
        lock (_gate)
        {
            _running = true;
            // The sequence restarts at 0, so a reader must also reset its own last-read marker
            // after Start. Otherwise new samples stay hidden until the count passes the old
            // marker.
            _sequence = 0;
            _rms = null;
            _lastSampleTimestamp = null;
            _firstSampleTimestamp = null;
            return ++_generation;
        }
    }

    /// <summary>수집을 멈추고 남은 표본을 비운다.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _running = false;
            _sequence = 0;
            _rms = null;
            _lastSampleTimestamp = null;
            _firstSampleTimestamp = null;
            unchecked
            {
                _generation++;
            }
        }
    }

    /// <summary>캡처한 오디오 묶음에서 신호 세기를 만들어 넣는다.</summary>
    /// <param name="generation">캡처를 시작할 때 받은 수집의 세대 번호.</param>
    /// <param name="buffer">캡처한 오디오 바이트.</param>
    /// <param name="format">표본 형식.</param>
    /// <returns>현재 수집 세대와 일치해 입력으로 받아들였으면 참이다.</returns>
    public bool TryObserve(long generation, ReadOnlySpan<byte> buffer, VoicePcmFormat format)
    {
        // Decoding and RMS run outside the lock so the capture callback holds the lock only
        // briefly. A buffer that fails to decode is rejected before the generation is even
        // checked.
        var samples = Decode(buffer, format);
        if (samples is null)
        {
            return false;
        }

        var rms = VoiceCapturePolicy.RootMeanSquare(samples);

        lock (_gate)
        {
            if (!_running || generation != _generation)
            {
                return false;
            }

            _rms = rms;
            _lastSampleTimestamp = _time.GetTimestamp();
            _firstSampleTimestamp ??= _lastSampleTimestamp;
            _sequence++;
            return true;
        }
    }

    /// <summary>
    /// 표본 형식에 따라 바이트를 -1~1 범위의 실수 표본으로 읽는다.
    /// 유한하지 않거나 범위를 벗어난 값이 있으면 null 이다.
    /// </summary>
    private static float[]? Decode(ReadOnlySpan<byte> buffer, VoicePcmFormat format)
    {
        var bytesPerSample = format switch
        {
            VoicePcmFormat.Ieee32 => sizeof(float),
            VoicePcmFormat.Pcm16 => sizeof(short),
            _ => 0,
        };
        if (bytesPerSample == 0 || buffer.IsEmpty || buffer.Length % bytesPerSample != 0)
        {
            return null;
        }

        var samples = new float[buffer.Length / bytesPerSample];
        for (var i = 0; i < samples.Length; i++)
        {
            var frame = buffer.Slice(i * bytesPerSample, bytesPerSample);
            var sample = format == VoicePcmFormat.Ieee32
                ? BinaryPrimitives.ReadSingleLittleEndian(frame)
                : BinaryPrimitives.ReadInt16LittleEndian(frame) / 32768f;
            // A single non-finite or out-of-range value rejects the whole buffer, so no partial
            // RMS is produced.
            if (!float.IsFinite(sample) || sample is < -1f or > 1f)
            {
                return null;
            }

            samples[i] = sample;
        }

        return samples;
    }

    /// <summary>
    /// 새 표본이 왔으면 그 세기를 돌려준다.
    /// 마지막으로 읽은 표시를 <paramref name="lastSequence"/> 로 전하고 새 표시로 바꾼다.
    /// 타이머가 같은 표본을 다시 읽지 않도록 한다.
    /// </summary>
    /// <param name="lastSequence">마지막으로 읽은 표시. 호출 뒤 새 표시로 바뀐다.</param>
    /// <param name="rms">새 표본의 신호 세기.</param>
    /// <returns>새 표본이 있으면 참이다.</returns>
    public bool TryReadSample(ref long lastSequence, out double rms)
    {
        lock (_gate)
        {
            rms = 0;
            // Only a sequence higher than the caller's marker counts as new, so each sample is
            // returned at most once per reader.
            if (!_running || _rms is null || _sequence <= lastSequence)
            {
                return false;
            }

            lastSequence = _sequence;
            rms = _rms.Value;
            return true;
        }
    }
}
