using AlvaTo.Common.Bridge;

namespace AlvaTo.Student.UI.Checkin;

/// <summary>
/// 체크인 창 표시 여부 결정.
///
/// <para>
/// 세션이 체크인을 요구하고 학생의 동의가 확정된 경우에만 체크인 창을 연다.
/// </para>
///
/// @see CheckinController.HandleEnvelope
/// </summary>
public static class CheckinGatePolicy
{
    /// <summary>
    /// ShouldOpen never reads this value. Waiting longer never opens the window without consent.
    /// </summary>
    public static readonly TimeSpan ConsentWaitTimeout = TimeSpan.FromSeconds(90);

    public static bool ShouldOpen(
        bool sessionWantsCheckin,
        bool consentConfirmed,
        TimeSpan waitedSinceSessionStart)
    {
        // The wait time is ignored. Only the session requirement and confirmed consent decide
        // whether the window opens.
        if (!sessionWantsCheckin)
        {
            return false;
        }
        // 개인정보 사전 동의 정책:
        //   학생이 명시적으로 동의해야만 절차 시작. 동의 없으면 닫힘 유지.
        return consentConfirmed;
    }

    /// <summary>
    /// 동의 대기 중 유예로 창을 여는지 나타내는 보조 상태. 유예 경로가 없으므로 항상 false.
    /// </summary>
    public static bool IsFallbackOpen(bool consentConfirmed, TimeSpan waited)
    {
        _ = consentConfirmed;
        _ = waited;
        return false;
    }

    /// <summary>
    /// Only the Stylus and Voice steps refresh, each when its own consent flag changes. Other steps
    /// never refresh.
    /// </summary>
    public static bool ShouldRefreshSensorStep(CheckinStep step, Consent previous, Consent current)
    {
        return step switch
        {
            CheckinStep.Stylus => previous.BehaviorReporting != current.BehaviorReporting,
            CheckinStep.Voice => previous.MicAnalysis != current.MicAnalysis,
            _ => false,
        };
    }
}
