namespace AlvaTo.BehaviorAnalysis.Dsl;

/// <summary>
/// Exclude predicate；任一 true 即阻止整個 rule 的 signal trigger。
/// AnyTrue = true 表示「signal 值非 default ⇒ 不成立」（讀取最新 snapshot 的句法糖）。
/// </summary>
public sealed record ExcludePredicate(string Type, bool? AnyTrue, string? Op, double? Value);
