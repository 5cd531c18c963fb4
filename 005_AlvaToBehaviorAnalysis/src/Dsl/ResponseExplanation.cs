namespace AlvaTo.BehaviorAnalysis.Dsl;

/// <summary>
/// Response 解釋上下文；Evidence + AlternativeExplanations 為具名 snapshot key（由 OfflineReplayer / live host 填）；
/// ContextSnapshot 指定觸發時要附帶的歷史資料範圍（端到端 closure 時實際寫入）。
/// </summary>
public sealed record ResponseExplanation(
    string Title,
    IReadOnlyList<string> Evidence,
    IReadOnlyList<string> AlternativeExplanations,
    ContextSnapshotSpec ContextSnapshot);
