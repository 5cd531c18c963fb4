using AlvaTo.BehaviorAnalysis.Abstractions;
using AlvaTo.Common.Contracts;

namespace AlvaTo.BehaviorAnalysis.Dsl;

/// <summary>
/// Pattern 觸發規則；與 SequenceRule 平行的 sub-evaluator。CountsTowardEscalation 由此 kind 派生
/// （使用者「犯錯」相關 Pattern 才算累積，避免 brainstorming 等正向 Pattern 誤升級）。
/// </summary>
public sealed record PatternSpec(string Kind, int Value, int WithinSec);
