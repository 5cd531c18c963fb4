using System.Collections.Immutable;
using AlvaTo.Service.Guards;

namespace AlvaTo.Service.Policy;

/// <summary>
/// 시험 감독 중 단일 프로세스에 대한 종료 판단 규칙.
/// </summary>
/// <param name="Enabled">감독 규칙 적용 여부.</param>
/// <param name="Blocked">집중 시간 판단에 넘기는 차단 프로세스 목록.</param>
/// <param name="Allowed">정규화된 프로세스 이름으로 비교하는 허용 예외 목록.</param>
public sealed record ProctoringProcessPolicy(
    bool Enabled,
    ImmutableHashSet<string> Blocked,
    ImmutableHashSet<string> Allowed)
{
    /// <summary>
    /// 단일 프로세스에 대한 감독 판단:
    /// 감독이 비활성이거나 허용 목록에 있으면 무시하고, 그 밖에는 집중 시간 규칙
    /// (<see cref="ProcessKillDecision.DecideFocusTime"/>)으로 판단한다.
    /// </summary>
    public KillOutcome Decide(string processName)
    {
        if (!Enabled)
        {
            return KillOutcome.Ignore;
        }

        // The allow list is matched on the normalized name and checked before the block list, so
        // an allowed process is never handed to the focus-time rule even if it is also blocked.
        if (Allowed.Contains(ProcessNameNormalizer.NormalizeForDecisionKey(processName)))
        {
            return KillOutcome.Ignore;
        }

        // The raw name is passed on here, not the normalized key used for the allow check.
        return ProcessKillDecision.DecideFocusTime(processName, Blocked);
    }
}
