using System.Collections.Concurrent;

namespace AlvaTo.ScreenShare.Worker.Commands;

/// <summary>
/// Worker 3초 주기 통계 수집기.
///
/// <para>
/// 인코더 / Sender 가 송신한 frame byte 를 본 collector 에 누적하고 <see cref="TimeProvider"/> 의 3초
/// 타이머 tick 마다 snapshot 을 묶어 <see cref="SampleProduced"/> subscriber 로 전달한다.
/// </para>
///
/// <para>
/// 스레드 안전: 인코더/Sender 가 AddBytes 로 정수 누적을 하는 동안 타이머 thread 가 snapshot
/// 을 읽는다 → layer 당 <see cref="Interlocked"/> 사용.
/// </para>
/// </summary>
public sealed class StatsCollector : IDisposable
{
    /// <summary>기본 종합 주기 — 3초.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(3);

    /// <summary>snapshot publish 이벤트 — subscriber 미등록 시 no-op.</summary>
    public event EventHandler<StatsSnapshot>? SampleProduced;

    private readonly ConcurrentDictionary<string, LayerState> _layers = new(StringComparer.Ordinal);
    private readonly TimeProvider _time;
    private readonly TimeSpan _interval;
    private ITimer? _timer;
    private int? _rttMs;
    private bool _disposed;
    private DateTimeOffset _lastSampleAt;

    /// <summary>타이머 기반 새 collector — 기본 3초 주기로 종합.</summary>
    public StatsCollector(TimeProvider? timeProvider = null, TimeSpan? interval = null)
    {
        _time = timeProvider ?? TimeProvider.System;
        _interval = interval ?? DefaultInterval;
        // A null interval falls back to 3 seconds; an explicit zero or negative interval is
        // rejected.
        if (_interval <= TimeSpan.Zero)
        {
            // 0 이하이면 TimeProvider.CreateTimer 가 Start() 에서 예외를 던지므로 생성 시점에 검증한다.
            throw new ArgumentOutOfRangeException(nameof(interval), "interval 은 양수여야 합니다");
        }
    }

    /// <summary>
    /// 타이머를 시작한다. 첫 tick 은 설정된 주기만큼 후.
    /// 중복 호출은 no-op.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_timer != null)
        {
            return;
        }

        // The baseline is reset on every Start, so the first window after a restart is measured
        // from the restart, not from the last sample taken before Stop.
        _lastSampleAt = _time.GetUtcNow();
        _timer = _time.CreateTimer(_ => SampleNow(), state: null, dueTime: _interval, period: _interval);
    }

    /// <summary>타이머를 정지 — 재시작 가능.</summary>
    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>encoder frame 또는 chunk byte 를 누적. bytes 가 0 이하면 무시.</summary>
    public void AddBytes(string rid, int bytes)
    {
        // The byte count is checked before the rid, so a zero or negative count with a null rid
        // returns without throwing.
        if (bytes <= 0)
        {
            return;
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(rid);

        var state = _layers.GetOrAdd(rid, static _ => new LayerState());
        // The cumulative and window counters are updated one at a time, not together. A sample
        // taken between the two adds can see the bytes in one counter only for that tick.
        Interlocked.Add(ref state.CumulativeBytes, bytes);
        Interlocked.Add(ref state.WindowBytes, bytes);
    }

    /// <summary>한 frame 을 1 increment.</summary>
    public void AddFrame(string rid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rid);
        var state = _layers.GetOrAdd(rid, static _ => new LayerState());
        Interlocked.Increment(ref state.CumulativeFrames);
        Interlocked.Increment(ref state.WindowFrames);
    }

    /// <summary>RTT (밀리초) 갱신 — null 이면 다음 snapshot 부터 null.</summary>
    public void SetRttMs(int? rttMs)
    {
        // This is a plain field write with no lock; the timer thread may read the previous value
        // for one more tick.
        _rttMs = rttMs;
    }

    /// <summary>
    /// 타이머 callback — layer 별 snapshot 작성하고 <see cref="SampleProduced"/>
    /// subscriber 로 전달. 테스트에서 직접 호출할 수 있도록 internal.
    /// </summary>
    internal void SampleNow()
    {
        var now = _time.GetUtcNow();
        // 윈도우 폭이 0 이하이면 인터벌로 폴백.
        double seconds = (now - _lastSampleAt).TotalSeconds;
        // If the clock did not move forward, for example with a frozen test TimeProvider, the
        // nominal interval is used so fps is never divided by zero.
        if (seconds <= 0)
        {
            seconds = _interval.TotalSeconds;
        }
        _lastSampleAt = now;

        var layers = new List<LayerStats>(_layers.Count);
        long totalCumulative = 0;
        foreach (var kv in _layers)
        {
            var state = kv.Value;
            // Exchange reads and zeroes the counter in one step. Bytes added after the swap go
            // into the next window instead of being lost. For example, 90 frames in 3.0 s gives an
            // fps of 30.00.
            long windowBytes = Interlocked.Exchange(ref state.WindowBytes, 0);
            long windowFrames = Interlocked.Exchange(ref state.WindowFrames, 0);
            long cumulative = Interlocked.Read(ref state.CumulativeBytes);
            totalCumulative += cumulative;

            // This guard cannot trigger, because seconds is already positive at this point.
            double fps = seconds > 0 ? windowFrames / seconds : 0;
            layers.Add(new LayerStats(
                Rid: kv.Key,
                BytesSent: cumulative,
                WindowBytes: windowBytes,
                Fps: Math.Round(fps, 2),
                Frames: windowFrames));
        }
        // 고정 순서 (ordinal) — 레이어 표 행이 tick 마다 뒤집히지 않게 한다.
        layers.Sort((a, b) => string.CompareOrdinal(a.Rid, b.Rid));

        string? current = DetermineCurrentLayer(layers);

        var snapshot = new StatsSnapshot(
            At: now,
            WindowSeconds: Math.Round(seconds, 3),
            TotalBytesSent: totalCumulative,
            RttMs: _rttMs,
            CurrentLayer: current,
            Layers: layers,
            IceRoute: null);

        try
        {
            // Subscribers run synchronously on the timer thread, so a slow handler delays the
            // sample and can overlap with the next tick.
            SampleProduced?.Invoke(this, snapshot);
        }
        catch
        {
            // subscriber 예외가 타이머 스레드를 죽이지 않게 차단.
        }
    }

    /// <summary>현재 layer 결정 — WindowBytes&gt;0 인 layer 중 rid 가 ordinal 최대인 layer.</summary>
    private static string? DetermineCurrentLayer(IReadOnlyList<LayerStats> layers)
    {
        string? best = null;
        foreach (var layer in layers)
        {
            if (layer.WindowBytes <= 0)
            {
                continue;
            }
            // The choice depends only on ordinal rid order among layers that sent bytes. If rids
            // "f", "h" and "q" all sent bytes, the current layer is "q". When no layer sent bytes,
            // the result is null.
            if (best == null || string.CompareOrdinal(layer.Rid, best) > 0)
            {
                best = layer.Rid;
            }
        }
        return best;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Calling Dispose twice is harmless, and calling Start after Dispose throws; Stop on its
        // own allows the collector to be started again.
        Stop();
    }

    /// <summary>layer 별 누적 / window 통계 상태.</summary>
    private sealed class LayerState
    {
        /// <summary>시작 시점부터 누적 byte.</summary>
        public long CumulativeBytes;

        /// <summary>시작 시점부터 누적 frame.</summary>
        public long CumulativeFrames;

        /// <summary>현재 window 의 byte (snapshot 직후 reset).</summary>
        public long WindowBytes;

        /// <summary>현재 window 의 frame (snapshot 직후 reset).</summary>
        public long WindowFrames;
    }
}
