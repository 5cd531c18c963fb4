using AlvaTo.ScreenShare.Worker.Ipc;
using Serilog;

namespace AlvaTo.ScreenShare.Worker;

/// <summary>
/// 한 번의 송출 라이프사이클 — 로컬 자원 정리 콜백과 SFU 쪽에 만든 transport/producer id 를 묶는다.
/// Dispose 는 로컬 자원을 제한 시간 안에 정리한 뒤 SFU 에 producer → transport 닫기와
/// screen-sharing-state(isSharing=false) 를 best-effort 로 보낸다. 각 단계의 시간 제한은 이 클래스 책임.
/// </summary>
public sealed class WorkerMediaSession : IAsyncDisposable
{
    /// <summary>로컬 자원 정리에 주는 시간.</summary>
    private static readonly TimeSpan ResourceDisposeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>SFU 정리 신호 하나에 주는 시간.</summary>
    private static readonly TimeSpan SignalTimeout = TimeSpan.FromSeconds(2);

    private readonly ISignalingTransport _signaling;
    private readonly string _roomId;
    private readonly Func<ValueTask> _disposeResources;
    private readonly Action<bool> _setPinned;
    private readonly ILogger _log = Log.ForContext<WorkerMediaSession>();
    private readonly object _gate = new();
    private readonly List<string> _transports = [];
    private readonly List<string> _producers = [];
    private string? _microphoneProducerId;
    private bool _announced;
    private int _disposed;

    /// <param name="signaling">SFU 로 가는 시그널링 통로.</param>
    /// <param name="roomId">송출 대상 방.</param>
    /// <param name="disposeResources">로컬 미디어 자원 정리.</param>
    /// <param name="setPinned">consumer pin 상태 전달.</param>
    public WorkerMediaSession(ISignalingTransport signaling, string roomId, Func<ValueTask> disposeResources, Action<bool> setPinned)
    {
        ArgumentNullException.ThrowIfNull(signaling);
        ArgumentNullException.ThrowIfNull(disposeResources);
        ArgumentNullException.ThrowIfNull(setPinned);
        _signaling = signaling;
        _roomId = roomId;
        _disposeResources = disposeResources;
        _setPinned = setPinned;
    }

    /// <summary>마이크 producer id — 마이크 producer 가 만들어진 뒤에만 non-null.</summary>
    public string? MicrophoneProducerId
    {
        get { lock (_gate) return _microphoneProducerId; }
    }

    /// <summary>SFU 가 만든 transport id 를 기록한다 (정리 때 close-transport).</summary>
    public void TrackTransport(string transportId)
    {
        lock (_gate) _transports.Add(transportId);
    }

    /// <summary>SFU 가 만든 producer id 를 기록한다 (정리 때 close-producer).</summary>
    public void TrackProducer(string producerId, bool isMicrophone)
    {
        lock (_gate)
        {
            _producers.Add(producerId);
            if (isMicrophone) _microphoneProducerId = producerId;
        }
    }

    /// <summary>screen-sharing-state(isSharing=true) 를 보낸다.</summary>
    public async Task AnnounceSharingAsync(CancellationToken ct)
    {
        await _signaling.SendAsync("screen-sharing-state", new { roomId = _roomId, isSharing = true }, ct).ConfigureAwait(false);
        lock (_gate) _announced = true;
    }

    /// <summary>consumer pin 상태를 송출 자원에 전달한다.</summary>
    public void SetPinned(bool pinned) => _setPinned(pinned);

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            await _disposeResources().AsTask().WaitAsync(ResourceDisposeTimeout).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "WorkerMediaSession: 로컬 자원 정리 실패/시간 초과 room={Room}", _roomId);
        }

        string[] producers, transports;
        bool announced;
        lock (_gate)
        {
            producers = [.. _producers];
            transports = [.. _transports];
            announced = _announced;
        }

        foreach (var producerId in producers)
        {
            await SignalAsync("close-producer", new { roomId = _roomId, producerId }).ConfigureAwait(false);
        }
        foreach (var transportId in transports)
        {
            await SignalAsync("close-transport", new { roomId = _roomId, transportId }).ConfigureAwait(false);
        }
        if (announced)
        {
            await SignalAsync("screen-sharing-state", new { roomId = _roomId, isSharing = false }).ConfigureAwait(false);
        }
    }

    private async Task SignalAsync(string method, object payload)
    {
        try
        {
            using var cts = new CancellationTokenSource(SignalTimeout);
            await _signaling.SendAsync(method, payload, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "WorkerMediaSession: {Method} 실패 room={Room}", method, _roomId);
        }
    }
}
