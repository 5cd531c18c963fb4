/*
 * Turns a web-control JSON payload into a URL policy resolution, merging its fields with the
 * previous block-all, pinned-URL and exact-match settings. Resolve first works out these shared
 * fields, then picks a mode and hands off to an allowlist or blocklist builder that extracts the
 * matching domains. Any other mode yields a null mode with empty domain lists.
 */
namespace AlvaTo.Service.Backend;

using System.Text.Json;

internal static class ProctoringUrlPolicyPayloadPolicy
{
    public static ProctoringUrlPolicyResolution Resolve(
        JsonElement payload,
        bool? previousBlockAllWeb,
        string? previousPinnedUrl,
        bool previousRequireExactPinnedUrl)
    {
        var requestedMode = ProctoringWebControlPayloadSourcePolicy.TryGetString(payload, "mode", false);
        var blockAllWeb = ProctoringWebControlPayloadSourcePolicy.ResolveBlockAllWeb(payload, previousBlockAllWeb);
        // The mode depends on both the requested mode string and the merged block-all flag, so
        // blockAllWeb has to be resolved before this call.
        var resolvedMode = ProctoringWebPolicyModeWirePolicy.ResolveUrlPolicyMode(requestedMode, blockAllWeb);
        var pinnedUrl = ProctoringWebControlPayloadSourcePolicy.ResolvePinnedUrl(payload, previousPinnedUrl);
        // Exact pinning is resolved after the pinned URL because it takes the merged pinned URL,
        // not the raw payload field, as input.
        var requireExactPinnedUrl = ProctoringWebControlPayloadSourcePolicy.ResolveRequireExactPinnedUrl(
            payload,
            previousRequireExactPinnedUrl,
            pinnedUrl);

        // The requested mode string is kept as received in every branch, even when no mode could
        // be resolved from it.
        return resolvedMode switch
        {
            Policy.ProctoringWebPolicyMode.Allowlist =>
                ResolveAllowlist(requestedMode, blockAllWeb, pinnedUrl, requireExactPinnedUrl, payload),
            Policy.ProctoringWebPolicyMode.Blocklist =>
                ResolveBlocklist(requestedMode, blockAllWeb, pinnedUrl, requireExactPinnedUrl, payload),
            _ => new ProctoringUrlPolicyResolution(
                requestedMode,
                Mode: null,
                blockAllWeb,
                pinnedUrl,
                requireExactPinnedUrl,
                [],
                [],
                []),
        };
    }

    private static ProctoringUrlPolicyResolution ResolveAllowlist(
        string? requestedMode,
        bool? blockAllWeb,
        string? pinnedUrl,
        bool requireExactPinnedUrl,
        JsonElement payload)
    {
        var allowedPolicyDomains = ProctoringWebControlPayloadSourcePolicy.ExtractAllowlistPolicyDomains(payload);
        // Both lists start from the same extracted policy domains. This one goes through the
        // pinned-URL include step and becomes AllowedPolicyDomains. The next goes through the
        // exact-pinning exclude step and becomes AllowedDomains.
        var allowedDomains = ProctoringWebControlDomainPolicy.IncludePinnedDomain(allowedPolicyDomains, pinnedUrl);
        var runtimeAllowedDomains = ProctoringWebControlDomainPolicy.ExcludePinnedDomainForExactWebControl(
            allowedPolicyDomains,
            pinnedUrl,
            requireExactPinnedUrl);
        return new ProctoringUrlPolicyResolution(
            requestedMode,
            Policy.ProctoringWebPolicyMode.Allowlist,
            blockAllWeb,
            pinnedUrl,
            requireExactPinnedUrl,
            runtimeAllowedDomains,
            AllowedPolicyDomains: allowedDomains,
            []);
    }

    /// <summary>
    /// A blocklist resolution carries only blocked domains, and both allow lists are left empty.
    /// </summary>
    private static ProctoringUrlPolicyResolution ResolveBlocklist(
        string? requestedMode,
        bool? blockAllWeb,
        string? pinnedUrl,
        bool requireExactPinnedUrl,
        JsonElement payload)
    {
        var blockedDomains = ProctoringWebControlPayloadSourcePolicy.ExtractBlocklistPolicyDomains(payload);
        return new ProctoringUrlPolicyResolution(
            requestedMode,
            Policy.ProctoringWebPolicyMode.Blocklist,
            blockAllWeb,
            pinnedUrl,
            requireExactPinnedUrl,
            [],
            [],
            blockedDomains);
    }

}

/// <summary>
/// Lists that the chosen mode does not use are set to empty arrays rather than null.
/// </summary>
internal sealed record ProctoringUrlPolicyResolution(
    string? RequestedMode,
    Policy.ProctoringWebPolicyMode? Mode,
    bool? BlockAllWeb,
    string? PinnedUrl,
    bool RequireExactPinnedUrl,
    string[] AllowedDomains,
    string[] AllowedPolicyDomains,
    string[] BlockedDomains);
