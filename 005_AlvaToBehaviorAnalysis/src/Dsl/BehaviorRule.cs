namespace AlvaTo.BehaviorAnalysis.Dsl;

/// <summary>
/// Behavior Analysis 규칙 1건 — 양자화 상태 시퀀스 + 시그널 + 패턴 → 응답.
/// V1 32 룰의 운반체; 값만 갈아끼우기 불변.
/// </summary>
/// <param name="Id">규칙 고유 ID (예: "intervention.matcher.idle_return")</param>
/// <param name="Version">매칭 이력의 version-at-match 박제</param>
/// <param name="Priority">우선순위 1~4 (RulePriority enum)</param>
/// <param name="Applies">규칙이 적용되는 맥락 (플랫폼·EXAM 모드·페르소나)</param>
/// <param name="WindowSec">윈도우 시간 (초 단위)</param>
/// <param name="StateSequence">상태 시퀀스 — 단일 상태 또는 any_of 리스트</param>
/// <param name="Signals">시그널 + 변화량 필터 (AND)</param>
/// <param name="Patterns">추가 패턴 매칭 (all_of / none_of)</param>
/// <param name="Excludes">제외 조건 (OR) — 1건이라도 만족 시 매칭 무효</param>
/// <param name="Response">응답 정의 (kind + payload + intensity + label_hint)</param>
public sealed record BehaviorRule(
    string Id,
    int Version,
    RulePriority Priority,
    RuleApplies Applies,
    int WindowSec,
    IReadOnlyList<StateSequenceElement> StateSequence,
    IReadOnlyList<SignalPredicate> Signals,
    IReadOnlyList<PatternSpec> Patterns,
    IReadOnlyList<ExcludePredicate> Excludes,
    ResponseSpec Response);
