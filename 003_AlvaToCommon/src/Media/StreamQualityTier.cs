namespace AlvaTo.Common.Media;

/// <summary>
/// Canonical wire / settings identity for tiered media quality.
/// </summary>
public enum StreamQualityTier
{
    /// <summary>Baseline tier.</summary>
    Normal = 0,
    /// <summary>Between the baseline and a boost.</summary>
    Balanced = 1,
    /// <summary>Priority tier, requested by a teacher's boost.</summary>
    Boost = 2,
    /// <summary>Highest tier, used by proctoring workloads.</summary>
    Max = 3,
}
