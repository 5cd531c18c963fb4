/*
 * Turns blocklist entries, session programs and custom or allowed URLs into one proctoring
 * session's web-block projection. Block candidates come from entries, blocked programs and custom
 * URLs; they are parsed, dropped when their host is allowed, and deduplicated. Allowed hosts come
 * from unblocked programs and allowed URLs after normalization.
 */
using System.Collections.Immutable;
using AlvaTo.Common.Text;
using AlvaTo.Service.Backend.Models;

namespace AlvaTo.Service.Backend;

public sealed record ProctoringBlocklistEntry(
    string Scope, string Category, string UrlPattern, bool IsActive = true);

public sealed record ProctoringWebBlockProjection(
    ImmutableArray<string> BlockedDomains,
    ImmutableArray<string> AllowedDomains,
    ImmutableArray<string> BlockedUrlPatterns);

public static class ProctoringWebPolicyProjector
{
    /// <summary>
    /// Matched ordinally, so a category must match these names in exact case.
    /// </summary>
    private static readonly HashSet<string> AiCategories = new(StringComparer.Ordinal)
    {
        "ai_chatbot", "ai_search", "ai_writing", "ai_image", "research", "translator", "code_ai"
    };

    /// <summary>
    /// Build the URL deny-list and allow-list for a proctoring session.
    /// Global entries in the AI categories apply only while <paramref name="blockAiSites"/> is on.
    /// Blocked programs and custom blocked URLs are added; allowed programs and allowed URLs
    /// stay permitted and release any blocked rule for the same host.
    /// </summary>
    public static ProctoringWebBlockProjection Project(
        bool blockAiSites,
        IReadOnlyList<ProctoringBlocklistEntry> entries,
        IReadOnlyList<ProctoringSessionProgram> programs,
        IReadOnlyList<string> customBlockedUrls,
        IReadOnlyList<string> allowedUrls)
    {
        HashSet<string> custom = customBlockedUrls.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Gathered from every session-scoped entry, active or not; a pattern listed here survives
        // below only if it is also a custom blocked URL.
        HashSet<string> sessionUrls = entries
            .Where(e => e.Scope == "session")
            .Select(e => e.UrlPattern)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Takes active session-scoped entries, plus AI-category entries when blockAiSites is set;
        // the final filter drops session patterns, and AI patterns equal to one, unless they are
        // also custom.
        IEnumerable<string> global = entries
            .Where(e => e.IsActive
                        && (e.Scope == "session" || (blockAiSites && AiCategories.Contains(e.Category))))
            .Select(e => e.UrlPattern)
            .Where(url => !sessionUrls.Contains(url) || custom.Contains(url));

        ImmutableArray<string> allowed = Normalize(
            programs.Where(p => !p.IsBlocked).Select(p => p.Web).Concat(allowedUrls));
        // OfType removes null parse results; DistinctBy keeps the first of each value, so a custom
        // URL also taken from entries appears once.
        ProctoringUrlPattern[] urlRules = global
            .Concat(programs.Where(p => p.IsBlocked).Select(p => p.Web))
            .Concat(customBlockedUrls)
            .Select(ProctoringUrlPattern.Parse)
            .OfType<ProctoringUrlPattern>()
            .Where(pattern => !allowed.Any(permit => SameOrWwwVariant(pattern.Host, permit)))
            .DistinctBy(pattern => pattern.Value, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // BlockedDomains holds only whole-host rules, while BlockedUrlPatterns lists every
        // surviving rule, whole-host ones included.
        return new(
            urlRules.Where(pattern => pattern.IsWholeHost)
                .Select(pattern => pattern.Host)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToImmutableArray(),
            allowed,
            urlRules.Select(pattern => pattern.Value).ToImmutableArray());
    }

    /// <summary>
    /// Keeps only non-empty DNS names containing a dot, so IP addresses and single-label names such
    /// as localhost are dropped.
    /// </summary>
    private static ImmutableArray<string> Normalize(IEnumerable<string> urls)
        => urls.Select(UrlPolicyDomainNormalizer.Normalize)
            .Where(host => host is { Length: > 0 }
                           && Uri.CheckHostName(host) == UriHostNameType.Dns
                           && host.Contains('.', StringComparison.Ordinal))
            .Select(host => host!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToImmutableArray();

    // Allowing a URL releases its host whether or not either side carries a www. prefix.
    private static bool SameOrWwwVariant(string host, string allowed)
        => host.Equals(allowed, StringComparison.OrdinalIgnoreCase)
           || host.Equals("www." + allowed, StringComparison.OrdinalIgnoreCase)
           || allowed.Equals("www." + host, StringComparison.OrdinalIgnoreCase);
}
