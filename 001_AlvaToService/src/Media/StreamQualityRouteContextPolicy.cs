/*
 * Decides from a JSON route-context payload whether a tier override must be ignored, and merges
 * that override with a baseline tier. Local signals are checked first: same LAN, a usable local
 * forwarder, or a local tree relay. Any of these keeps the boost. Otherwise a cloud or fallback
 * route name, or a constraint word in the reason, suppresses it. Merge lets an unsuppressed
 * override raise the tier but never lower it.
 */
using System.Text.Json;
using AlvaTo.Common.Media;
using AlvaTo.Service.Backend;

namespace AlvaTo.Service.Media;

/// <summary>
/// 스트림 품질 tier와 송출 경로 문맥을 연결한다.
///
/// Tier는 GPU 위험 단계일 뿐이며, WAN/원격 경로에서 대역폭·발열 보호를 풀기 위한
/// 부스트 권한이 아니다. Cloud SFU나 snapshot fallback은 로컬 GPU 여유와 무관하게
/// 품질 상향보다 송출 가능성을 우선해야 한다.
/// </summary>
internal static class StreamQualityRouteContextPolicy
{
    public static bool IsPriorityBoostSuppressed(JsonElement payload)
    {
        // The "== true" test means a missing or non-boolean field does not count as local. The
        // first local signal found returns false.
        if (JsonPayloadFieldReader.TryGetBoolean(payload, new[] { "isSameLAN" }) == true) return false;
        if (HasAvailableLocalForwarderRoute(payload)) return false;
        if (JsonPayloadFieldReader.TryGetBoolean(payload, new[] { "localTreeRelayAvailable" }) == true) return false;
        var route = JsonPayloadFieldReader.TryGetString(payload, "route", true);
        var reason = JsonPayloadFieldReader.TryGetString(payload, "reason", true);
        // For example, {"route":"Cloud-SFU"} gives true, {"isSameLAN":true,"route":"cloud-sfu"}
        // gives false, and an empty object gives false.
        return IsCloudOrFallbackRoute(route) || IsConstrainedRouteReason(reason);
    }

    private static bool HasAvailableLocalForwarderRoute(JsonElement payload)
    {
        // The flag must be true. A missing URL still counts as available, but a URL that is
        // present must pass normalization.
        if (JsonPayloadFieldReader.TryGetBoolean(payload, new[] { "localForwarderAvailable" }) != true) return false;
        var url = JsonPayloadFieldReader.TryGetString(payload, "localForwarderUrl", true);
        if (url is null) return true;
        return MediaServerChannelOptions.TryNormalizeLocalForwarderBaseUrl(url, out _);
    }

    private static bool IsCloudOrFallbackRoute(string? route)
    {
        // Matches whole route names, ignoring case.
        return route is not null
            && (route.Equals("cloud-sfu", StringComparison.OrdinalIgnoreCase)
                || route.Equals("snapshot-fallback", StringComparison.OrdinalIgnoreCase)
                || route.Equals("unavailable", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsConstrainedRouteReason(string? reason)
    {
        // Uses substring matching, so a reason such as "fallback-WAN" or "snapshot-only" also
        // counts.
        return reason is not null
            && (reason.Contains("wan", StringComparison.OrdinalIgnoreCase)
                || reason.Contains("cloud-sfu", StringComparison.OrdinalIgnoreCase)
                || reason.Contains("snapshot", StringComparison.OrdinalIgnoreCase)
                || reason.Contains("no-media-route", StringComparison.OrdinalIgnoreCase));
    }
}

internal static class StreamQualityTierPolicy
{
    public static StreamQualityTier Merge(
        StreamQualityTier baseline,
        StreamQualityTier? overrideTier,
        bool priorityBoostSuppressed)
    {
        var effective = EffectiveOverride(overrideTier, priorityBoostSuppressed);
        if (effective is null) return baseline;
        // Compares by the enum's underlying order, so the higher of the two wins and the override
        // cannot pull the tier below baseline.
        return effective.Value > baseline ? effective.Value : baseline;
    }

    public static StreamQualityTier? EffectiveOverride(
        StreamQualityTier? overrideTier,
        bool priorityBoostSuppressed)
    {
        // Suppression drops the override completely instead of capping it.
        return priorityBoostSuppressed ? null : overrideTier;
    }

    public static string NormalizeSuppressionSource(string? reason)
    {
        // A null, empty or whitespace reason becomes the fixed label "priorityBoostSuppressed".
        if (string.IsNullOrWhiteSpace(reason)) return "priorityBoostSuppressed";
        var trimmed = reason.Trim();
        var colon = trimmed.IndexOf(':', StringComparison.Ordinal);
        // For example, " wan: rtt high " gives "wan", while ":x" has its colon at index 0 and
        // comes back whole as ":x".
        return colon > 0 ? trimmed[..colon] : trimmed;
    }
}
