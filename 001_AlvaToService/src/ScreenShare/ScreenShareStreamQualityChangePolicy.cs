using AlvaTo.Common.Media;

namespace AlvaTo.Service.ScreenShare;

/// <summary>
/// 공유 모드와 백엔드에서 받은 스트림 품질 이벤트를
/// 서비스가 재구성 또는 무시할 시점을 결정합니다.
/// </summary>
internal static class ScreenShareStreamQualityChangePolicy
{
    /// <summary>
    /// 정책에 의해 발생한 품질 이벤트인지 확인합니다.
    /// policy. 접두사가 붙은 이벤트만 정책 이벤트로 판단합니다.
    /// </summary>
    public static bool IsPolicyDrivenReason(string reason)
    {
        // The match ignores case, so "Policy.x" also counts. A null reason throws here.
        return reason.StartsWith("policy.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 현재 상태를 기준으로 품질 재구성 필요 여부를 결정합니다.
    /// 공유 모드가 없거나 중단 중이거나 worker가 없으면 무시하고,
    /// 목표 프로파일과 적용 프로파일이 다르면 재구성합니다.
    /// </summary>
    public static ScreenShareStreamQualityChangeAction Resolve(
        ScreenShareMode currentMode,
        bool hasWorkerProcess,
        bool sessionSuspended,
        StreamQualityProfile appliedProfile,
        StreamQualityProfile desiredProfile)
    {
        // These checks come first, so a differing profile is still ignored while there is no mode
        // or worker, or while suspended.
        if (currentMode == ScreenShareMode.None
            || !hasWorkerProcess
            || sessionSuspended)
        {
            return ScreenShareStreamQualityChangeAction.Ignore;
        }

        // Equal profiles give NoOp instead of a reconfigure.
        return !Equals(appliedProfile, desiredProfile)
            ? ScreenShareStreamQualityChangeAction.Reconfigure
            : ScreenShareStreamQualityChangeAction.NoOp;
    }
}
