using System.Text.Json;

namespace AlvaTo.ScreenShare.Worker.Ipc;

/// <summary>
/// mediasoup 시그널링 RPC — Service 의 <c>WorkerSignalingProxy</c> 가 SFU 로 릴레이하는 메서드
/// (get-rtp-capabilities / create-webrtc-transport / connect-transport / produce) 를
/// <see cref="ISignalingTransport"/> 위에서 호출한다. 모든 요청은 <c>roomId</c> 를 싣는다
/// (프록시가 방 바인딩을 검사한다). 응답 본문은 SFU ack 원문이다.
/// </summary>
public sealed class MediasoupSignalingClient
{
    private readonly ISignalingTransport _transport;

    /// <summary>SFU 가 만든 WebRTC transport — id 와 ICE/DTLS 파라미터 원문.</summary>
    public sealed record TransportInfo(string TransportId, JsonElement IceParameters, JsonElement IceCandidates, JsonElement DtlsParameters);

    /// <param name="transport">Service 로 가는 요청 통로 (Worker 파이프).</param>
    public MediasoupSignalingClient(ISignalingTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        _transport = transport;
    }

    /// <summary>router 의 rtpCapabilities JSON (ack 가 <c>rtpCapabilities</c> 로 감쌌으면 그 안쪽).</summary>
    public async Task<string> GetRouterRtpCapabilitiesAsync(string roomId, CancellationToken ct)
    {
        var ack = await RequestAsync("get-rtp-capabilities", new { roomId }, ct).ConfigureAwait(false);
        return (ack.TryGetProperty("rtpCapabilities", out var caps) ? caps : ack).GetRawText();
    }

    /// <summary>송신(<paramref name="direction"/>="send") transport 를 만든다.</summary>
    public async Task<TransportInfo> CreateWebRtcTransportAsync(string roomId, string direction, CancellationToken ct)
    {
        var ack = await RequestAsync("create-webrtc-transport", new { roomId, direction }, ct).ConfigureAwait(false);
        return new TransportInfo(
            ack.GetProperty("id").GetString() ?? throw new InvalidOperationException("create-webrtc-transport: id 없음"),
            ack.GetProperty("iceParameters").Clone(),
            ack.GetProperty("iceCandidates").Clone(),
            ack.GetProperty("dtlsParameters").Clone());
    }

    /// <summary>transport 의 DTLS 파라미터를 SFU 에 전달해 연결을 완료한다.</summary>
    public Task ConnectTransportAsync(string roomId, string transportId, object dtlsParameters, CancellationToken ct)
        => RequestAsync("connect-transport", new { roomId, transportId, dtlsParameters }, ct);

    /// <summary>producer 를 만들고 SFU 가 매긴 producer id 를 돌려준다.</summary>
    public async Task<string> ProduceAsync(string roomId, string transportId, string kind, object rtpParameters, object appData, CancellationToken ct)
    {
        var ack = await RequestAsync("produce", new { roomId, transportId, kind, rtpParameters, appData }, ct).ConfigureAwait(false);
        var id = ack.TryGetProperty("id", out var value) ? value : ack.GetProperty("producerId");
        return id.GetString() ?? throw new InvalidOperationException("produce: id 없음");
    }

    /// <summary>요청 하나 — ack 가 <c>error</c> 를 담고 있으면 실패로 본다.</summary>
    private async Task<JsonElement> RequestAsync(string method, object payload, CancellationToken ct)
    {
        var reply = await _transport.SendAsync(method, payload, ct).ConfigureAwait(false);
        var ack = reply is JsonElement element ? element : JsonSerializer.SerializeToElement(reply);
        if (ack.ValueKind == JsonValueKind.Object && ack.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null)
        {
            throw new InvalidOperationException($"{method}: {error}");
        }
        return ack;
    }
}
