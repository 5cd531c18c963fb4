/*
 * Turns a JSON web-control payload into lists of DNS domains and a checked pinned URL, then merges
 * or trims those lists. Each extraction gathers string values from several field names through
 * TryGetStringArray, whose property lookup ignores case. The gathered values are normalized and
 * anything that is not a dotted DNS host is dropped. The merge helpers return new arrays, or the
 * input array itself when they have nothing to change. Every member is static and shares no state.
 */
using System.Text.Json;
using AlvaTo.Common.Text;

namespace AlvaTo.Service.Backend;

// Proctoring web-control domain/pinned-URL classification and merging.

internal static class ProctoringWebControlDomainPolicy
{
    private const int MaxPinnedUrlLength = 500;

    /// <summary>
    /// "urls" appears in both the allowlist and blocklist field sets, so one generic urls field
    /// feeds whichever list the caller extracts.
    /// </summary>
    public static string[] ExtractAllowlistPolicyDomains(JsonElement payload)
    {
        return ExtractPolicyDomainsFromFields(
            payload,
            "urls",
            "allowedUrls",
            "allowedDomains",
            "whitelistUrls");
    }

    public static string[] ExtractBlocklistPolicyDomains(JsonElement payload)
    {
        return ExtractPolicyDomainsFromFields(
            payload,
            "urls",
            "blockedUrls",
            "blockedDomains",
            "blockedUrlsExtra",
            "blocklistUrls");
    }

    public static string[] ExtractPolicyDomainsFromFields(JsonElement payload, params string[] names)
    {
        // Values from all named fields are taken in the order of names and normalized together;
        // IPs, single labels and wildcard entries then fail IsDnsPolicyDomain and are dropped.
        return UrlPolicyDomainNormalizer.NormalizePolicyFieldValues(
                names.SelectMany(name => TryGetStringArray(payload, name)))
            .Where(IsDnsPolicyDomain)
            .ToArray();
    }

    public static string? NormalizePinnedUrl(string? raw)
    {
        var trimmed = raw?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            return null;
        if (trimmed.Length > MaxPinnedUrlLength)
            return null;
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            return null;
        // Only http and https pass; ftp:, file: and mailto: URLs return null.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(uri.UserInfo))
            return null;
        if (uri.Port == 0)
            return null;
        // IP-literal hosts and single-label hosts such as localhost fail here, so every pinned URL
        // maps to a dotted DNS name.
        if (!IsDnsPolicyDomain(uri.Host) || uri.Host.Contains('*', StringComparison.Ordinal))
            return null;

        // The caller receives the canonical string built by Uri, not the trimmed input.
        return uri.AbsoluteUri;
    }

    public static string[] IncludePinnedDomain(string[] domains, string? pinnedUrl)
    {
        if (string.IsNullOrWhiteSpace(pinnedUrl))
            return domains;

        var pinnedDomain = UrlPolicyDomainNormalizer.Normalize(pinnedUrl);
        if (pinnedDomain is null
            || !IsDnsPolicyDomain(pinnedDomain)
            || domains.Contains(pinnedDomain, StringComparer.OrdinalIgnoreCase))
        {
            return domains;
        }

        return domains.Append(pinnedDomain).ToArray();
    }

    public static string[] ExcludeDomains(string[] domains, string[] deniedDomains)
    {
        if (domains.Length == 0 || deniedDomains.Length == 0)
            return domains;

        return domains
            .Where(domain => !deniedDomains.Any(deniedDomain => DomainsOverlap(domain, deniedDomain)))
            .ToArray();
    }

    public static string[] ExcludePinnedDomainForExactWebControl(
        string[] domains,
        string? pinnedUrl,
        bool requireExactPinnedUrl)
    {
        // The pinned domain is removed only when exact pinned-URL matching is required.
        if (!requireExactPinnedUrl || string.IsNullOrWhiteSpace(pinnedUrl))
            return domains;

        var pinnedDomain = UrlPolicyDomainNormalizer.Normalize(pinnedUrl);
        if (pinnedDomain is null || !IsDnsPolicyDomain(pinnedDomain))
            return domains;

        return domains
            .Where(domain => !string.Equals(domain, pinnedDomain, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    private static bool DomainsOverlap(string domain, string deniedDomain)
        => string.Equals(domain, deniedDomain, StringComparison.OrdinalIgnoreCase)
           || domain.EndsWith("." + deniedDomain, StringComparison.OrdinalIgnoreCase)
           || deniedDomain.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);

    private static bool IsDnsPolicyDomain(string domain)
        => Uri.CheckHostName(domain) == UriHostNameType.Dns
           && domain.Contains('.', StringComparison.Ordinal)
           && !domain.Contains('*', StringComparison.Ordinal);

    // Accepts a JSON array of strings or a single non-empty string value.
    private static string[] TryGetStringArray(JsonElement el, string name)
    {
        // A missing property or a non-object payload yields an empty array.
        if (!TryGetProperty(el, name, out var arr))
            return [];
        if (arr.ValueKind == JsonValueKind.String)
        {
            var value = arr.GetString();
            // A lone string value becomes a one-item array; an empty string yields none.
            return string.IsNullOrEmpty(value) ? [] : [value];
        }
        if (arr.ValueKind != JsonValueKind.Array)
            return [];
        return arr.EnumerateArray()
            .Where(i => i.ValueKind == JsonValueKind.String)
            .Select(i => i.GetString())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item!)
            .ToArray();
    }

    private static bool TryGetProperty(JsonElement el, string name, out JsonElement value)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }

        // The exact-case lookup runs first; the case-insensitive scan then returns the first
        // property in document order whose name matches.
        if (el.TryGetProperty(name, out value))
            return true;

        foreach (var p in el.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
