using AlvaTo.Common.Contracts;

namespace AlvaTo.BehaviorAnalysis.Dsl;

/// <summary>
/// Sub-clause for <see cref="StateSequenceElement.AnyOf"/>: state AND MinDurMs。
/// 工程姿勢的多個 semantic state 系容忍（e.g. debugging = SwitchingIdeToBrowser ∨ SwitchingBrowserToIde）。
/// </summary>
public sealed record AnyOfGroup(IReadOnlyList<string> AnyOfStates, int? MinDurMs);
