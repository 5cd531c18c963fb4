namespace AlvaTo.BehaviorAnalysis.Dsl;

/// <summary>
/// 상태 시퀀스 요소 — 단일 상태 또는 any_of 리스트.
/// 불변 record 라 불변식은 정적 팩토리로 강제 — 단일 XOR AnyOf.
/// </summary>
/// <param name="SingleState">단일 상태 (null 이면 AnyOf 사용).</param>
/// <param name="AnyOf">any_of 그룹 (null 이면 SingleState 사용).</param>
public sealed record StateSequenceElement(string? SingleState, AnyOfGroup? AnyOf)
{
    /// <summary>엔진 평가용 단일 상태 요소 생성 — 불변식(단일 XOR AnyOf) 충족 보장.</summary>
    public static StateSequenceElement FromSingle(string state) => new(state, null);

    /// <summary>엔진 평가용 any_of 그룹 요소 생성 — 불변식(단일 XOR AnyOf) 충족 보장.</summary>
    public static StateSequenceElement FromAnyOf(AnyOfGroup anyOf) => new(null, anyOf);
}
