/*
 * Reads web-control values from a payload and from its nested "params" object, merging them with
 * values the caller already holds. The Resolve methods keep the previous value when the payload
 * says nothing about a field. Boolean reads use params only when params carries one of the names;
 * otherwise they read the top level. Domain lists run the domain policy extractors over both
 * sources and merge them.
 */
using System.Text.Json;
using AlvaTo.Common.Text;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Source-boundary reader slice of <see cref="ProctoringWebControlDomainPolicy"/>.
/// Parses the web-control payload (top level and its "params" object) into raw values for
/// ProctoringWebControlDomainPolicy, which owns the pinned-url / domain algorithms.
/// String reads go through <see cref="MediaServerPayloadSourcePolicy.TryGetString"/>.
/// </summary>
internal static class ProctoringWebControlPayloadSourcePolicy
{
    public static string? TryGetString(JsonElement payload, string name, bool trim = false)
        => MediaServerPayloadSourcePolicy.TryGetString(payload, name, trim);

    /// <summary>
    /// Returns the previous value when no blockAllWeb boolean is read.
    /// </summary>
    public static bool? ResolveBlockAllWeb(JsonElement payload, bool? previousBlockAllWeb)
        => TryGetBoolean(payload, "blockAllWeb") ?? previousBlockAllWeb;

    /// <summary>
    /// A present pinnedUrl, at either level, replaces the previous value. An invalid value
    /// normalizes to null, so it clears a pinned URL that was stored before.
    /// </summary>
    public static string? ResolvePinnedUrl(JsonElement payload, string? previousPinnedUrl)
        => HasAnyProperty(payload, "pinnedUrl")
            ? ProctoringWebControlDomainPolicy.NormalizePinnedUrl(TryGetString(payload, "pinnedUrl"))
            : previousPinnedUrl;

    public static bool ResolveRequireExactPinnedUrl(
        JsonElement payload,
        bool previousRequireExactPinnedUrl,
        string? pinnedUrl)
        => ProctoringExactPinnedUrlPolicy.Resolve(
            TryGetBoolean(payload, "requireExactPinnedUrl", "pinnedUrlExactLock"),
            previousRequireExactPinnedUrl,
            pinnedUrl);

    public static string[] ExtractAllowlistPolicyDomains(JsonElement payload)
        => ExtractPolicyDomains(payload, ProctoringWebControlDomainPolicy.ExtractAllowlistPolicyDomains);

    public static string[] ExtractBlocklistPolicyDomains(JsonElement payload)
        => ExtractPolicyDomains(payload, ProctoringWebControlDomainPolicy.ExtractBlocklistPolicyDomains);

    public static string[] ExtractBlocklistUrlPatterns(JsonElement payload)
    {
        // Raw URL patterns (not only DNS domains) over every blocklist field name, read from the
        // payload and its parameters object, deduplicated case-insensitively.
        var fields = new[] { "urls", "blockedUrls", "blockedDomains", "blockedUrlsExtra", "blocklistUrls" };
        // When params exists, it is scanned after the top level.
        var roots = TryGetParameters(payload) is { } parameters
            ? new[] { payload, parameters }
            : new[] { payload };

        return roots
            .SelectMany(source => fields.SelectMany(field => JsonPayloadFieldReader.TryGetStringArray(source, field)))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool? TryGetBoolean(JsonElement payload, params string[] names)
    {
        // For example, with params {"blockAllWeb":false} and top-level true, the result is false
        // because params holds the name.
        return TryGetParametersWithAnyProperty(payload, names) is { } parameters
            ? JsonPayloadFieldReader.TryGetBoolean(parameters, names)
            : JsonPayloadFieldReader.TryGetBoolean(payload, names);
    }

    private static bool HasAnyProperty(JsonElement payload, params string[] names)
        => (TryGetParameters(payload) is { } parameters && JsonPayloadFieldReader.HasAnyProperty(parameters, names))
           || JsonPayloadFieldReader.HasAnyProperty(payload, names);

    // Parameters-source domains first, then the top-level domains; the outer normalization
    // dedupes overlaps.
    private static string[] ExtractPolicyDomains(
        JsonElement payload,
        Func<JsonElement, string[]> extract)
    {
        var topLevel = extract(payload);
        // Without params, the top-level result is returned as extracted, with no second
        // normalization.
        return TryGetParameters(payload) is { } parameters
            ? UrlPolicyDomainNormalizer.NormalizeMany(extract(parameters).Concat(topLevel))
            : topLevel;
    }

    private static JsonElement? TryGetParameters(JsonElement payload)
        => JsonPayloadFieldReader.TryGetObject(payload, "params");

    /// <summary>
    /// Returns null when params is absent or has none of the names.
    /// </summary>
    private static JsonElement? TryGetParametersWithAnyProperty(JsonElement payload, params string[] names)
        => TryGetParameters(payload) is { } source && JsonPayloadFieldReader.HasAnyProperty(source, names)
            ? source
            : null;
}
