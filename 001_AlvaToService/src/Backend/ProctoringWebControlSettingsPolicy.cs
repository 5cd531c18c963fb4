/*
 * Builds one resolution record from a settings payload, reading only its top-level properties.
 * Allow and block domains come from fixed field sets; unlike the generic allowlist extractor,
 * these omit "urls". The normalized pinned URL feeds two allowlists. The policy allowlist always
 * gains the pinned domain, while the broadcast allowlist can lose it. Presence flags then choose
 * the policy mode and whether the stored lists are replaced.
 */
using System.Text.Json;
using AlvaTo.Service.Policy;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Resolves the merged web-control settings from a settings payload JsonElement: policy mode,
/// pinned URL, allow/block domains and whether the stored allow/block lists are replaced.
/// </summary>
internal static class ProctoringWebControlSettingsPolicy
{
    public static ProctoringWebControlSettingsResolution Resolve(JsonElement settings)
    {
        var allowlistDomains = ProctoringWebControlDomainPolicy.ExtractPolicyDomainsFromFields(
            settings,
            "allowedUrls",
            "allowedDomains",
            "whitelistUrls");
        var pinnedUrl = ProctoringWebControlDomainPolicy.NormalizePinnedUrl(
            JsonPayloadFieldReader.TryGetString(settings, "pinnedUrl"));
        var allowlistPolicyDomains = ProctoringWebControlDomainPolicy.IncludePinnedDomain(
            allowlistDomains,
            pinnedUrl);
        // A missing flag counts as false before the exact-pinned rule is applied.
        var requireExactPinnedUrl = ProctoringExactPinnedUrlPolicy.Resolve(
            JsonPayloadFieldReader.TryGetBoolean(settings, "requireExactPinnedUrl", "pinnedUrlExactLock") ?? false,
            pinnedUrl);
        // This starts from the list without the pinned domain added. The broadcast list therefore
        // holds the pinned domain only when it was listed explicitly and exact matching is off.
        var allowlistBroadcastDomains = ProctoringWebControlDomainPolicy.ExcludePinnedDomainForExactWebControl(
            allowlistDomains,
            pinnedUrl,
            requireExactPinnedUrl);
        var blockedDomains = ProctoringWebControlDomainPolicy.ExtractPolicyDomainsFromFields(
            settings,
            "blockedUrls",
            "blockedDomains",
            "blockedUrlsExtra",
            "blocklistUrls");
        var blockAllWeb = JsonPayloadFieldReader.TryGetBoolean(settings, "blockAllWeb");
        var hasAllowlistFields = JsonPayloadFieldReader.HasAnyProperty(
            settings,
            "allowedUrls",
            "allowedDomains",
            "whitelistUrls",
            "pinnedUrl");
        var hasBlocklistFields = JsonPayloadFieldReader.HasAnyProperty(
            settings,
            "blockedUrls",
            "blockedDomains",
            "blockedUrlsExtra",
            "blocklistUrls");
        var hasBlockAllWebField = JsonPayloadFieldReader.HasAnyProperty(settings, "blockAllWeb");
        var hasWebFields = hasAllowlistFields || hasBlocklistFields || hasBlockAllWebField;
        // A payload with no web fields still returns a record in Blocklist mode, with both replace
        // flags set to true.
        if (!hasWebFields)
        {
            return new ProctoringWebControlSettingsResolution(
                ProctoringWebPolicyMode.Blocklist,
                blockAllWeb,
                pinnedUrl,
                allowlistPolicyDomains,
                allowlistBroadcastDomains,
                blockedDomains,
                requireExactPinnedUrl,
                HasWebFields: false,
                ReplaceAllowedDomains: true,
                ReplaceBlockedDomains: true);
        }

        // blockAllWeb true gives Allowlist and false gives Blocklist. When it is null, any
        // allowlist domain, including the pinned one, gives Allowlist. Otherwise any allow or
        // block field gives Blocklist. The last arm is reached only when blockAllWeb is present
        // but not read as a boolean.
        var policyMode = blockAllWeb switch
        {
            true => ProctoringWebPolicyMode.Allowlist,
            false => ProctoringWebPolicyMode.Blocklist,
            null when allowlistPolicyDomains.Length > 0 => ProctoringWebPolicyMode.Allowlist,
            null when hasBlocklistFields || hasAllowlistFields => ProctoringWebPolicyMode.Blocklist,
            _ => ProctoringWebPolicyMode.Allowlist,
        };

        return new ProctoringWebControlSettingsResolution(
            policyMode,
            blockAllWeb,
            pinnedUrl,
            allowlistPolicyDomains,
            allowlistBroadcastDomains,
            blockedDomains,
            requireExactPinnedUrl,
            HasWebFields: true,
            ReplaceAllowedDomains: allowlistPolicyDomains.Length > 0 || blockAllWeb == true || hasAllowlistFields,
            ReplaceBlockedDomains: blockedDomains.Length > 0 || hasBlocklistFields);
    }
}

/// <summary>
/// Keeps two allowlists: AllowedPolicyDomains includes the pinned domain, while
/// AllowedBroadcastDomains may omit it under exact matching.
/// </summary>
internal sealed record ProctoringWebControlSettingsResolution(
    ProctoringWebPolicyMode Mode,
    bool? BlockAllWeb,
    string? PinnedUrl,
    string[] AllowedPolicyDomains,
    string[] AllowedBroadcastDomains,
    string[] BlockedDomains,
    bool RequireExactPinnedUrl,
    bool HasWebFields,
    bool ReplaceAllowedDomains,
    bool ReplaceBlockedDomains);
