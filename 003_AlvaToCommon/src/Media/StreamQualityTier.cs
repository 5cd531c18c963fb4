namespace AlvaTo.Common.Media;

/// <summary>
/// Canonical wire / settings identity for tiered media quality.
/// </summary>
public enum StreamQualityTier
{
    /// <summary>Baseline tier.</summary>
    Baseline = 0,
    /// <summary>Tier used by proctoring workloads.</summary>
    Proctoring = 1,
    /// <summary>Priority tier.</summary>
    Priority = 2,
}
