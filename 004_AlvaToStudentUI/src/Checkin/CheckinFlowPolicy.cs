/*
 * Holds the fixed check-in step order and pure helpers to move forward, move back and measure
 * progress, with no WPF dependency. The helpers ending in In take any order list, and the others
 * use ImplementedOrder. Both sets rely on the same linear IndexOf: a step missing from the order
 * maps to Completed going forward, to the first step going back, and to full progress.
 */
using System.Collections.Generic;

namespace AlvaTo.Student.UI.Checkin;

/// <summary>
/// 체크인 step 순서·진행도·시뮬레이션 식별 정책 (WPF 독립).
/// </summary>
public static class CheckinFlowPolicy
{
    /// <summary>
    /// 실제 화면에서 구현된 체크인 step 순서.
    /// </summary>
    public static readonly IReadOnlyList<CheckinStep> ImplementedOrder =
    [
        CheckinStep.Display,
        CheckinStep.Greeting,
        CheckinStep.Name,
        CheckinStep.School,
        CheckinStep.Typing,
        CheckinStep.Stylus,
        CheckinStep.Voice,
        CheckinStep.ScreenShare,
        CheckinStep.Meditation,
    ];

    /// <summary>
    /// The set is empty, so IsSimulated returns false for every step.
    /// </summary>
    public static readonly IReadOnlySet<CheckinStep> SimulatedSteps = new HashSet<CheckinStep>();

    /// <summary>
    /// Only Meditation, the last entry in ImplementedOrder, counts.
    /// </summary>
    public static bool IsTerminalWait(CheckinStep step) => step == CheckinStep.Meditation;

    public static bool IsSimulated(CheckinStep step) => SimulatedSteps.Contains(step);

    /// <summary>
    /// Every call returns the shared ImplementedOrder list.
    /// </summary>
    public static IReadOnlyList<CheckinStep> BuildOrder(bool includeSeat) => ImplementedOrder;

    public static CheckinStep First => FirstOf(ImplementedOrder);

    /// <summary>
    /// An empty order has no first step, so Completed is returned.
    /// </summary>
    public static CheckinStep FirstOf(IReadOnlyList<CheckinStep> order) =>
        order.Count > 0 ? order[0] : CheckinStep.Completed;

    /// <summary>
    /// For example, Voice gives ScreenShare, Meditation gives Completed, and a step missing from
    /// the order also gives Completed.
    /// </summary>
    public static CheckinStep NextIn(IReadOnlyList<CheckinStep> order, CheckinStep current)
    {
        var index = IndexOf(order, current);
        if (index < 0)
        {
            return CheckinStep.Completed;
        }
        return index + 1 >= order.Count ? CheckinStep.Completed : order[index + 1];
    }

    /// <summary>
    /// The first step returns itself, and a step missing from the order returns the first step, or
    /// Completed when the order is empty.
    /// </summary>
    public static CheckinStep PreviousIn(IReadOnlyList<CheckinStep> order, CheckinStep current)
    {
        var index = IndexOf(order, current);
        if (index <= 0)
        {
            return index == 0 ? current : FirstOf(order);
        }
        return order[index - 1];
    }

    /// <summary>
    /// For example, Greeting gives (2, 9), and Completed, which is not in the list, gives (9, 9).
    /// </summary>
    public static (int StepIndex, int StepCount) ProgressIn(IReadOnlyList<CheckinStep> order, CheckinStep current)
    {
        var index = IndexOf(order, current);
        return index < 0 ? (order.Count, order.Count) : (index + 1, order.Count);
    }

    /// <summary>다음 step. 마지막이면 Completed.</summary>
    public static CheckinStep Next(CheckinStep current)
    {
        var index = IndexOf(current);
        if (index < 0)
        {
            return CheckinStep.Completed;
        }
        if (index + 1 >= ImplementedOrder.Count)
        {
            return CheckinStep.Completed;
        }
        return ImplementedOrder[index + 1];
    }

    /// <summary>이전 step. 첫 step 이면 자기 자신을, 순서에 없는 step 이면 첫 step 을 반환한다.</summary>
    public static CheckinStep Previous(CheckinStep current)
    {
        var index = IndexOf(current);
        if (index <= 0)
        {
            return index == 0 ? current : First;
        }
        return ImplementedOrder[index - 1];
    }

    /// <summary>진행도 (stepIndex, stepCount). stepCount 는 전체 step 수.</summary>
    public static (int StepIndex, int StepCount) Progress(CheckinStep current)
    {
        var index = IndexOf(current);
        return index < 0
            ? (ImplementedOrder.Count, ImplementedOrder.Count)
            : (index + 1, ImplementedOrder.Count);
    }

    public static bool IsComplete(CheckinStep current) => current == CheckinStep.Completed;

    private static int IndexOf(CheckinStep step) => IndexOf(ImplementedOrder, step);

    /// <summary>
    /// Linear scan returning the first matching index, or -1.
    /// </summary>
    private static int IndexOf(IReadOnlyList<CheckinStep> order, CheckinStep step)
    {
        for (var i = 0; i < order.Count; i++)
        {
            if (order[i] == step)
            {
                return i;
            }
        }
        return -1;
    }
}
