namespace AlvaTo.WebRTC;

/// <summary>
/// Candidate route summary derived from libdatachannel getStats(). This is deliberately
/// credential-free and free of endpoint addresses/ports; it describes route class only.
/// </summary>
public sealed record RtcStatsIceRoute(
    string LocalCandidateType,
    string RemoteCandidateType,
    string Protocol,
    string? LocalNetworkType,
    string? State)
{
    /// <summary>
    /// True when either end is a host candidate, compared case-insensitively; "unknown" on both
    /// ends gives false.
    /// </summary>
    public bool UsesHostCandidate
        => string.Equals(LocalCandidateType, "host", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(RemoteCandidateType, "host", StringComparison.OrdinalIgnoreCase);
}
