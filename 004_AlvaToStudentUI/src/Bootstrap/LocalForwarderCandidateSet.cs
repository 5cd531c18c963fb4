namespace AlvaTo.Student.UI.Bootstrap;

/// <summary>
/// Normalises local forwarder candidates before they are trusted or sent to the service.
/// </summary>
public static class LocalForwarderCandidateSet
{
    /// <summary>The same cap the service applies to its candidate list.</summary>
    public const int MaxCandidateCount = 128;

    /// <summary>
    /// Keeps qualifying candidates as scheme://host[:port] origins, first occurrence wins, at most
    /// <see cref="MaxCandidateCount"/>.
    /// </summary>
    public static IEnumerable<string> NormalizeForRuntimePublication(IReadOnlyList<string> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        return candidates
            .Where(LocalForwarderTrustPolicy.IsSecureLocalForwarderCandidate)
            .Select(candidate => new Uri(candidate.Trim()).GetLeftPart(UriPartial.Authority))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxCandidateCount);
    }
}
