namespace AlvaTo.Service.Guards;

/// <summary>
/// ProcessGuard 차단 정책.
/// <para/>
/// 모드 정책이 적용되지 않았을 때 사용되는 legacy 허용/차단 목록.
/// 허용 목록이 우선하며, 어느 목록에도 없으면 StrictMode 값에 따라 종료 여부를 정한다.
/// </summary>
public sealed class ProcessGuardPolicy
{
    public IReadOnlyList<string> AllowList { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DenyList { get; init; } = Array.Empty<string>();
    public bool StrictMode { get; init; } = false;

    /// <summary>
    /// The allow list wins over the deny list; a name on neither list is killed only in strict
    /// mode.
    /// </summary>
    public bool ShouldKill(string processName)
    {
        // Throws on a null or empty name.
        ArgumentException.ThrowIfNullOrEmpty(processName);

        // Both sides use the same normalization, so only normalized keys are compared.
        string lower = ProcessNameNormalizer.NormalizeForDecisionKey(processName);

        foreach (var allowed in AllowList)
        {
            if (string.Equals(ProcessNameNormalizer.NormalizeForDecisionKey(allowed), lower, StringComparison.Ordinal))
                return false;
        }

        foreach (var denied in DenyList)
        {
            if (string.Equals(ProcessNameNormalizer.NormalizeForDecisionKey(denied), lower, StringComparison.Ordinal))
                return true;
        }

        return StrictMode;
    }
}
