namespace AlvaTo.Service.Guards;

/// <summary>
/// 타이머 집중 모드 전환 시 <c>GuardOrchestrator</c> 가 호출하는 단일 공유 계약.
/// </summary>
public interface IStrictModeGuard
{
    /// <summary>Guard 식별자. 전환 이벤트(guard.strictModeChanged)의 guard 필드에 실린다.</summary>
    string GuardId { get; }

    /// <summary>strictOn=true: 진입 적용 / strictOn=false: 이탈 시 해제.</summary>
    void ApplyStrictMode(bool strictOn);
}
