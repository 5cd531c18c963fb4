/*
 * Derives the worker start settings from the target mode, the proctoring media policy and user
 * consent, using pure functions with no shared state. The camera and microphone flags are an AND
 * of all inputs, so any single false input keeps that device off.
 */
using AlvaTo.Common;
using AlvaTo.Common.Media;
using AlvaTo.Service.Backend;

namespace AlvaTo.Service.ScreenShare;

internal readonly record struct ScreenShareAudioRoute(
    string Mode,
    string Source);

/// <summary>
/// Node 공유 완료와 서비스 원격 재개가 같은 목표 worker 설정을 사용하도록
/// 방향과 감독 정책에서 파생되는 세션 값을 결정합니다.
/// </summary>
internal static class ScreenShareWorkerStartPolicy
{
    public const string AudioModeMicrophone = "microphone";
    public const string AudioModeNone = "none";
    public const string AudioSourceScreen = "screen";
    public const string AudioSourceMic = "mic";

    /// <summary>
    /// The target is discarded, so the result depends only on enableMicrophone: true gives
    /// (microphone, mic) and false gives (none, mic).
    /// </summary>
    public static ScreenShareAudioRoute ResolveAudio(
        ScreenShareMode target,
        bool enableMicrophone)
    {
        // 명시적으로 허용된 마이크만 캡처 경로에 연결합니다.
        _ = target;

        return new ScreenShareAudioRoute(
            enableMicrophone ? AudioModeMicrophone : AudioModeNone,
            AudioSourceMic);
    }

    public static bool ResolveCameraEnabled(
        bool requested,
        ProctoringMediaControlPolicy policy,
        bool consentAllowsCamera)
    {
        // 카메라는 감독 흐름에서만 옵트인입니다.
        return requested && policy.AllowsTeacherCamera && consentAllowsCamera;
    }

    public static bool ResolveMicrophoneEnabled(
        bool requested,
        ProctoringMediaControlPolicy policy,
        bool consentAllowsMicrophone)
    {
        return requested && policy.AllowsTeacherMicrophone && consentAllowsMicrophone;
    }

    public static StreamQualityProfile ResolveQualityProfileForStart(
        ScreenShareMode target,
        StreamQualityTier? currentTier,
        StreamQualityProfile currentProfile)
    {
        // Only a Proctoring start whose current tier is below Balanced switches to the Proctoring
        // profile. A null tier fails the relational pattern, so it keeps currentProfile, as every
        // other mode does.
        return target == ScreenShareMode.Proctoring
            && currentTier is < StreamQualityTier.Balanced
                ? StreamQualityProfile.Proctoring
                : currentProfile;
    }
}
