namespace AlvaTo.BehaviorAnalysis.Dsl;

/// <summary>
/// 규칙 적용 맥락 — 어떤 환경에서 평가하는지.
/// </summary>
/// <param name="Platforms">"windows_pc" / "android_phone"</param>
/// <param name="ExamMode">시험 모드 시 자동 비활성</param>
/// <param name="Personas">페르소나별 규칙 분리 (선택)</param>
public sealed record RuleApplies(
    IReadOnlyList<string> Platforms,
    bool ExamMode,
    IReadOnlyList<string> Personas);
