namespace AlvaTo.Student.UI.Checkin.Seat;

/// <summary>preflight 응답에서 파생한 선택 좌석의 세션 스냅샷.</summary>
public readonly record struct SeatPreflight(
    string? SessionId,
    string? MySeatId,
    string? SeatAssignmentMode,
    bool HasSeatLayout);

/// <summary>
/// 단계 표시/폐기의 순수 정책 — I/O·타이머 없이 결정성을 테스트로 보장한다.
/// </summary>
public static class SeatStepPolicy
{
    /// <summary>프록터-선정(PROCTOR_ASSIGNED) 세션에서는 학생 좌석 단계를 숨긴다.</summary>
    public const string StudentSelectedMode = "STUDENT_SELECTED";

    /// <summary>좌석 단계 진입(초기 로드) 최대 시도 횟수.</summary>
    public const int MaxLoadAttempts = 3;

    /// <summary>
    /// 저장된 preflight 스냅샷이 "현재 응시 세션"의 단계로 유효한지 판정한다
    /// (좌석 배정 1회성·세션 한정 — 세션 불일치/배정됨/설정없음/프록터-선정은 숨김).
    /// </summary>
    public static bool ShouldShow(SeatPreflight? preflight, string? currentSessionId)
    {
        // With no snapshot there is nothing to show.
        if (preflight is not { } p) { return false; }
        // 세션이 다르면(이전 냉각·세션 재개/교체 후) 무효.
        if (!string.IsNullOrWhiteSpace(p.SessionId)
            && !string.Equals(p.SessionId, currentSessionId, StringComparison.Ordinal))
        {
            return false;
        }
        // 이미 배정됨 → 자리 변경은 이 단계에서 하지 않는다(사후 변경은 프록터).
        if (!string.IsNullOrWhiteSpace(p.MySeatId)) { return false; }
        // 프록터-선정 세션은 자리 선택지가 없다.
        if (!string.Equals(p.SeatAssignmentMode, StudentSelectedMode, StringComparison.Ordinal)) { return false; }
        // 좌석 설정 없음 → 진단 백스톱/서버 강제에 맡기고 단계 숨김.
        return p.HasSeatLayout;
    }
}
