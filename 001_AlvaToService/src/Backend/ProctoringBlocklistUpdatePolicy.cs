/*
 * Works out the web-control state after a blocklist update by combining the payload's blocked
 * domains with the previous mode, pinned URL, block-all flag, exact-pin flag and allowed domains;
 * the previous values are passed to each resolver with the payload.
 */
using System.Text.Json;
using AlvaTo.Service.Policy;

namespace AlvaTo.Service.Backend;

internal static class ProctoringBlocklistUpdatePolicy
{
    public static ProctoringBlocklistUpdateResolution Resolve(
        JsonElement payload,
        ProctoringWebPolicyMode? previousMode,
        bool? previousBlockAllWeb,
        string previousPinnedUrl,
        IReadOnlyList<string> previousAllowedDomains,
        bool previousRequireExactPinnedUrl)
    {
        // Only this list is null-checked up front, because it is copied with ToArray below.
        ArgumentNullException.ThrowIfNull(previousAllowedDomains);

        var blockedDomains = ProctoringWebControlPayloadSourcePolicy
            .ExtractBlocklistPolicyDomains(payload);
        // The payload never sets the mode here; with no previous mode it starts as Blocklist.
        var mode = previousMode ?? ProctoringWebPolicyMode.Blocklist;
        var pinnedUrl = ProctoringWebControlPayloadSourcePolicy.ResolvePinnedUrl(payload, previousPinnedUrl);
        var blockAllWeb = ProctoringWebControlPayloadSourcePolicy
            .ResolveBlockAllWeb(payload, previousBlockAllWeb);
        // Takes the pinned URL resolved on the line above, so that must run first.
        var requireExactPinnedUrl = ProctoringWebControlPayloadSourcePolicy
            .ResolveRequireExactPinnedUrl(payload, previousRequireExactPinnedUrl, pinnedUrl);
        // Outside Blocklist mode both allowed lists are empty and the policy list is null.
        var allowedDomains = mode == ProctoringWebPolicyMode.Blocklist
            ? ProctoringWebControlDomainPolicy.ExcludeDomains(
                previousAllowedDomains.ToArray(),
                blockedDomains)
            : Array.Empty<string>();
        // Chain: previous allowed domains minus the blocked ones, then the exact-pin exclusion;
        // this result is returned as AllowedDomains.
        var lockedAllowedDomains = mode == ProctoringWebPolicyMode.Blocklist
            ? ProctoringWebControlDomainPolicy.ExcludePinnedDomainForExactWebControl(
                allowedDomains,
                pinnedUrl,
                requireExactPinnedUrl)
            : Array.Empty<string>();
        // The policy list is the locked list with the pinned domain added, so it can differ from
        // AllowedDomains.
        string[]? allowedPolicyDomains = mode == ProctoringWebPolicyMode.Blocklist
            ? ProctoringWebControlDomainPolicy.IncludePinnedDomain(lockedAllowedDomains, pinnedUrl)
            : null;

        return new ProctoringBlocklistUpdateResolution(
            mode,
            blockAllWeb,
            pinnedUrl,
            lockedAllowedDomains,
            allowedPolicyDomains,
            blockedDomains,
            requireExactPinnedUrl);
    }
}

internal sealed record ProctoringBlocklistUpdateResolution(
    ProctoringWebPolicyMode Mode,
    bool? BlockAllWeb,
    string PinnedUrl,
    string[] AllowedDomains,
    string[]? AllowedPolicyDomains,
    string[] BlockedDomains,
    bool RequireExactPinnedUrl);
