using System.Text.Json;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Toast-update slice of <see cref="ProctoringWebControlPayloadSourcePolicy"/>: raw property
/// parsing for the web-control update reconcile. Reads only the payload's own properties.
/// Callers resolve in the order blockAllWeb → pinnedUrl → requireExactPinnedUrl.
/// </summary>
internal static class ProctoringWebControlUpdatePolicy
{
    /// <summary>
    /// Shared pinnedUrl property reader: a present property is normalized, an absent property
    /// keeps the previous value.
    /// </summary>
    public static string? ResolvePinnedUrl(JsonElement payload, string? previousPinnedUrl)
        => JsonPayloadFieldReader.HasAnyProperty(payload, "pinnedUrl")
            ? ProctoringWebControlDomainPolicy.NormalizePinnedUrl(
                JsonPayloadFieldReader.TryGetString(payload, "pinnedUrl"))
            : previousPinnedUrl;

    // Falls back to the previous value when the payload carries no blockAllWeb boolean;
    // a null previous value means "no authoritative value".
    public static bool? ResolveBlockAllWeb(JsonElement payload, bool? previousBlockAllWeb)
        => JsonPayloadFieldReader.TryGetBoolean(payload, "blockAllWeb") ?? previousBlockAllWeb;

    /// <summary>
    /// Either field name sets the exact-pin flag. Pass the pinnedUrl already resolved for this
    /// payload, following the order in the class summary. Values nested under "params" are never
    /// read here, unlike the source policy.
    /// </summary>
    public static bool ResolveRequireExactPinnedUrl(
        JsonElement payload,
        bool previousRequireExactPinnedUrl,
        string? pinnedUrl)
        => ProctoringExactPinnedUrlPolicy.Resolve(
            JsonPayloadFieldReader.TryGetBoolean(payload, "requireExactPinnedUrl", "pinnedUrlExactLock"),
            previousRequireExactPinnedUrl,
            pinnedUrl);
}
