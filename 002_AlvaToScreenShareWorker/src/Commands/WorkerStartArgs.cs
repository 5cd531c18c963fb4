using AlvaTo.Common.Media;
using AlvaTo.ScreenShare.Worker.Audio;

namespace AlvaTo.ScreenShare.Worker.Commands;

/// <summary>
/// <c>worker.start</c> 명령 페이로드 — Rust 의 <c>cmd/screenshare.rs::StartInput</c> 와 1:1.
///
/// <para>
/// <b>MaxHeight</b>: null 이면 무제한.
/// </para>
///
/// <para>
/// <b>ForceSoftwareEncoder</b>: true 이면 Media Foundation SW H.264 로 강제.
/// </para>
/// </summary>
/// <param name="EnableCamera">
/// true 면 worker 가 카메라를 캡처해 카메라 H.264 단일 layer 로 인코딩한다.
/// </param>
/// <param name="PauseScreenUntilPinned">
/// true 면 화면 트랙의 캡처를 시작하지 않고 마이크만 띄운다.
/// 화면 트랙 자체는 소비자에게 계속 떠 있고(화면 공유 중지 아님)
/// 이후 SetTracksAsync 로 이어 합류한다.
/// </param>
public sealed record WorkerStartArgs(
    string RoomId,
    string PeerId,
    AudioMode AudioMode,
    string? AudioSource,
    int? MaxHeight,
    StreamQualityProfile QualityProfile,
    bool ForceSoftwareEncoder,
    bool EnableCamera,
    bool PauseScreenUntilPinned = false);
