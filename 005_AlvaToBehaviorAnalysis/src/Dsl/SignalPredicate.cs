using AlvaTo.Common.Contracts;
using System.Text.Json.Serialization;

namespace AlvaTo.BehaviorAnalysis.Dsl;

/// <summary>
/// Elapsed SignalPredicate。Type = PerceptionSignal.Type；Op 字串值（ge / gt / lt / le / eq / ne）；
/// Value = 閾值；MinDurMs = 持續性要求（可選）。
/// Op 不用 System.Linq.Expressions（C# 11 Expression tree 限制大，純 string + switch 比較 clarity 高）。
/// </summary>
public sealed record SignalPredicate(string Type, string Op, double Value, int? MinDurMs);
