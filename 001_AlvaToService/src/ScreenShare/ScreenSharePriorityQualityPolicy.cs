namespace AlvaTo.Service.ScreenShare;

/// <summary>
/// 관리자 뷰어 이벤트를 화면 공유 품질 제어 명령으로 변환합니다.
///
/// WebView 문자열 명령을 공유 메시지 계약으로 승격하기 전까지는 WebView2의
/// 실시간 관리자 뷰어 이벤트만 긴급 보강 명령으로 취급합니다.
/// </summary>
internal static class ScreenSharePriorityQualityPolicy
{
    /// <summary>
    /// Event names are compared ordinally, so a name differing only in case or culture maps to
    /// None.
    /// </summary>
    private const string ProctoringViewRequestEvent = "proctoring:view-request";
    private const string ProctoringViewEndEvent = "proctoring:view-end";
    private const string ProctoringMonitorStoppedEvent = "proctoring:monitor-stopped";
    private const string DefaultReleaseReason = "priorityRelease";

    /// <summary>
    /// WebView 이벤트를 화면 공유 서비스 명령으로 변환합니다.
    ///
    /// 요청 이벤트는 긴급 보강, 종료 및 모니터 중지 이벤트는 긴급 보강 해제로
    /// 매핑할 수 있습니다. 해당하지 않는 이벤트는 아무 명령도 만들지 않습니다.
    /// </summary>
    public static ScreenSharePriorityQualityCommand ResolveCommand(string eventName)
    {
        if (string.Equals(eventName, ProctoringViewRequestEvent, StringComparison.Ordinal))
        {
            return ScreenSharePriorityQualityCommand.RequestPriorityBoost;
        }

        if (string.Equals(eventName, ProctoringViewEndEvent, StringComparison.Ordinal)
            || string.Equals(eventName, ProctoringMonitorStoppedEvent, StringComparison.Ordinal))
        {
            return ScreenSharePriorityQualityCommand.ReleasePriorityBoost;
        }

        return ScreenSharePriorityQualityCommand.None;
    }

    /// <summary>
    /// WebView 이벤트를 긴급 보강 해제 사유로 정규화합니다.
    ///
    /// 기존 클라이언트와의 호환을 위해 긴급 보강 해제가 아닌 이벤트는
    /// 항상 priorityRelease를 사용합니다.
    /// </summary>
    public static string ResolveReleaseReason(string eventName)
    {
        // The request event, unknown names and null all fall back to the default reason. Only the
        // two release event names are returned unchanged.
        if (ResolveCommand(eventName) != ScreenSharePriorityQualityCommand.ReleasePriorityBoost)
        {
            return DefaultReleaseReason;
        }

        return eventName;
    }

    /// <summary>
    /// WebView 이벤트가 긴급 보강 명령인지 나타냅니다.
    /// </summary>
    public static bool ShouldRequestPriorityBoost(string eventName)
    {
        // This is true only for the exact request event name. Release events return false.
        return ResolveCommand(eventName) == ScreenSharePriorityQualityCommand.RequestPriorityBoost;
    }
}
