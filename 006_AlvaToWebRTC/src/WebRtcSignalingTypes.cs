namespace AlvaTo.WebRTC;

/// <summary>
/// peer 상태 스냅샷. ICE/peer 상태를 상위에서 조회할 수 있도록 스냅샷으로 제공한다.
/// </summary>
public readonly record struct PeerStateSnapshot(
    IceConnectionState Ice,
    PeerConnectionState Peer,
    int SignalingStateRaw);

/// <summary>
/// 시그널링 직렬화 가능 타입: ICE candidate
/// ({"candidate":..., "sdpMid":..., "sdpMLineIndex"}).
/// 네이티브 문자열은 managed 문자열로 복사해 전달한다.
/// </summary>
public readonly record struct IceCandidate(
    string Sdp,
    string? SdpMid,
    int SdpMlineIndex)
{
    /// <summary>이 candidate의 종류를 분류한다.</summary>
    public IceCandidateKind Kind => IceCandidateDiagnostics.Classify(Sdp);

    /// <summary>진단 전용 candidate인지.</summary>
    public bool IsDiagnostic => IceCandidateDiagnostics.IsDiagnostic(Sdp);

    /// <summary>host candidate인지.</summary>
    public bool IsHostCandidate => Kind == IceCandidateKind.Host;

    /// <summary>ICE 수집 완료를 알리는 진단 신호인지.</summary>
    public bool IsGatheringCompleteDiagnostic =>
        IceCandidateDiagnostics.IsGatheringCompleteDiagnostic(Sdp);
}

/// <summary>
/// 시그널링 직렬화 가능 타입: sdp
/// ({"type": "offer"|"answer", "sdp": "..."}).
/// 네이티브 문자열은 managed 문자열로 복사해 전달한다.
/// </summary>
public readonly record struct SessionDescription(string Type, string Sdp);
