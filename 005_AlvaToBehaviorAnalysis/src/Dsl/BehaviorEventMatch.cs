namespace AlvaTo.BehaviorAnalysis.Dsl;

/// <summary>
/// rule engine 이 BehaviorRule 평가 후 발행하는 행동 이벤트.
/// ResponseDispatcher 가 이 단위로 응답 실행.
/// </summary>
/// <param name="RuleId">매칭된 규칙 ID (ex: "intervention.matcher.idle_return")</param>
/// <param name="RuleVersion">매칭 시점 규칙 버전 (audit/replay 용)</param>
/// <param name="Priority">규칙 우선순위 (ResponseDispatcher arbitration)</param>
/// <param name="ResponseKind">응답 종류 — DSL response.kind 값</param>
/// <param name="Confidence">매칭 신뢰도 (0.0~1.0)</param>
/// <param name="Timestamp">매칭 평가 시각</param>
/// <param name="Evidence">매칭 근거 — UI 설명 / 학습 신호</param>
public sealed record BehaviorEventMatch(
    string RuleId,
    int RuleVersion,
    RulePriority Priority,
    string ResponseKind,
    double Confidence,
    DateTimeOffset Timestamp,
    BehaviorEventEvidence Evidence);

/// <summary>
/// 매칭 근거 record. 학습·UI·audit 용.
/// </summary>
/// <param name="MatchedStateSequence">매칭된 상태 시퀀스</param>
/// <param name="MatchedSignalTypes">충족된 시그널 종류</param>
/// <param name="PatternCount">충족된 패턴 매칭 카운트</param>
/// <param name="Title">매칭 사유 한 줄 (UI 표시)</param>
/// <param name="AlternativeExplanations">배제되지 않은 대안 가설 (UI 주석)</param>
public sealed record BehaviorEventEvidence(
    IReadOnlyList<string> MatchedStateSequence,
    IReadOnlyList<string> MatchedSignalTypes,
    int PatternCount,
    string Title,
    IReadOnlyList<string> AlternativeExplanations);
