using AlvaTo.BehaviorAnalysis.Dsl;
using AlvaTo.Service.Policy;

namespace AlvaTo.Service.BehaviorEngine;

/// <summary>DSL 합성 트리거가 Windows 런타임 적용 대상인지 판단한다.</summary>
internal static class BehaviorRuleRuntimeApplicabilityPolicy
{
    private const string PlatformId = "windows-native-v2";

    /// <summary>DSL 규칙이 해당 정책 모드와 네이티브 Windows 런타임에서 평가 가능한지 판단한다.</summary>
    /// <param name="rule">평가 대상 DSL 규칙이다.</param>
    /// <param name="mode">현재 감독 정책 모드다.</param>
    /// <returns>시험 모드와 Windows 플랫폼 조건을 만족하면 <see langword="true"/>.</returns>
    public static bool AppliesToWindowsRuntime(BehaviorRule rule, PolicyMode mode)
    {
        // An exam-only rule never applies outside Proctoring mode, even when its platform list
        // would match.
        if (rule.Applies.ExamMode && mode != PolicyMode.Proctoring)
        {
            return false;
        }

        // An empty platform list means the rule names no platform, so it applies here.
        if (rule.Applies.Platforms.Count == 0)
        {
            return true;
        }

        return rule.Applies.Platforms.Any(IsWindowsRuntimePlatform);
    }

    private static bool IsWindowsRuntimePlatform(string platform)
    {
        // Names compare case-insensitively; "*" matches as a wildcard.
        return string.Equals(platform, PlatformId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(platform, "windows", StringComparison.OrdinalIgnoreCase)
            || string.Equals(platform, "win", StringComparison.OrdinalIgnoreCase)
            || string.Equals(platform, "*", StringComparison.Ordinal);
    }
}
