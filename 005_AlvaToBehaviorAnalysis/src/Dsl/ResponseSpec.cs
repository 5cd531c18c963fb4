namespace AlvaTo.BehaviorAnalysis.Dsl;

/// <summary>
/// Response 漸進強度；與 <c>ResponseProfile</c> + <c>InterventionLevel</c> 對齊。
/// Kind 字面解析到對應級別（"summon_coach_pet" → Overlay，"coach_intervention" → Innovative）。
/// </summary>
public sealed record ResponseSpec(string Kind, double ConfidenceMin, ResponseExplanation Explanation);
