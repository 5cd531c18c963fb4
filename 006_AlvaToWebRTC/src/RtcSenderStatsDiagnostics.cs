/*
 * Parses a getStats() JSON string into an RtcSenderStatsReport holding outbound video RTP stats,
 * optional encoder counters and an ICE route. Stats come from a nested "rtcStats" member when the
 * root object has one, otherwise from the root itself. Encoder counters come only from a root
 * "_alvatoEncoder" object. The route is found by RtcStatsIceRouteDiagnostics on the same stats
 * element and then filtered through allow-lists. Each field is read by a helper that yields null
 * for a missing, mistyped or negative value.
 */
namespace AlvaTo.WebRTC;

/// <summary>Retention-safe sender stats parsed from libdatachannel getStats().</summary>
public static class RtcSenderStatsDiagnostics
{
    public static RtcSenderStatsReport Parse(string? statsJson)
    {
        // Null, empty or whitespace-only input is reported as Unavailable, not Invalid, with an
        // empty list and no encoder or route.
        if (string.IsNullOrWhiteSpace(statsJson))
            return new(RtcSenderStatsStatus.Unavailable, Array.Empty<RtcOutboundVideoStats>());
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(statsJson);
            var root = document.RootElement;
            // For example, {"rtcStats":{...},"_alvatoEncoder":{...}} reads stats from the nested
            // object, while encoder counters still come from the root; a root array is used
            // directly as the stats collection.
            var rtcStats = root.ValueKind == System.Text.Json.JsonValueKind.Object &&
                           root.TryGetProperty("rtcStats", out var nested)
                ? nested
                : root;
            // Well-formed JSON of the wrong shape, such as a bare number or {"rtcStats":5}, is
            // Invalid.
            if (rtcStats.ValueKind is not (System.Text.Json.JsonValueKind.Object or System.Text.Json.JsonValueKind.Array))
                return new(RtcSenderStatsStatus.Invalid, Array.Empty<RtcOutboundVideoStats>());

            var outbound = new List<RtcOutboundVideoStats>();
            foreach (var stat in Enumerate(rtcStats))
            {
                // Type and kind are compared case-sensitively, so only entries with exactly
                // "outbound-rtp" and "video" are kept.
                if (String(stat, "type") != "outbound-rtp" || String(stat, "kind") != "video") continue;
                var limit = String(stat, "qualityLimitationReason");
                // A quality limitation reason outside the four listed values becomes null, so
                // "CPU" or "network" is dropped.
                outbound.Add(new(
                    Number(stat, "bytesSent"), Number(stat, "packetsSent"), Number(stat, "framesEncoded"),
                    Number(stat, "frameWidth"), Number(stat, "frameHeight"), Fraction(stat, "framesPerSecond"),
                    limit is "none" or "cpu" or "bandwidth" or "other" ? limit : null,
                    Number(stat, "nackCount"), Number(stat, "pliCount"), Number(stat, "firCount")));
            }

            RtcEncoderStats? encoder = null;
            if (root.ValueKind == System.Text.Json.JsonValueKind.Object &&
                root.TryGetProperty("_alvatoEncoder", out var native) &&
                native.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // Each counter is independently null if it is absent, non-integer or negative, and
                // the object is built even when every counter is null.
                encoder = new(
                    Number(native, "queueSize"), Number(native, "pushed"), Number(native, "popped"),
                    Number(native, "dropped"), Number(native, "popMiss"), Number(native, "encodeOk"), Number(native, "encodeError"),
                    Number(native, "maxAgeMs"), Number(native, "waitingForKeyframeCount"), Number(native, "recoveryRequests"));
            }

            var route = Sanitize(RtcStatsIceRouteDiagnostics.TryParseSelectedRoute(rtcStats));
            // The report is Available when any of the three parts was found; a valid document with
            // none of them is Unavailable.
            return new(outbound.Count > 0 || encoder is not null || route is not null
                    ? RtcSenderStatsStatus.Available
                    : RtcSenderStatsStatus.Unavailable,
                outbound, encoder, route);
        }
        catch (System.Text.Json.JsonException)
        {
            return new(RtcSenderStatsStatus.Invalid, Array.Empty<RtcOutboundVideoStats>());
        }
    }

    /// <summary>
    /// Rebuilds the route from allow-listed values only. Matching is case-sensitive, so "UDP"
    /// becomes "unknown" and an unlisted network type or state becomes null.
    /// </summary>
    private static RtcStatsIceRoute? Sanitize(RtcStatsIceRoute? route)
        => route is null
            ? null
            : new(
                Candidate(route.LocalCandidateType),
                Candidate(route.RemoteCandidateType),
                route.Protocol is "udp" or "tcp" ? route.Protocol : "unknown",
                route.LocalNetworkType is "wifi" or "ethernet" or "cellular" or "loopback" or "vpn" or "bluetooth" or "wimax" ? route.LocalNetworkType : null,
                route.State is "frozen" or "waiting" or "in-progress" or "succeeded" or "failed" ? route.State : null);

    private static string Candidate(string value)
        => value is "host" or "srflx" or "prflx" or "relay" ? value : "unknown";

    /// <summary>
    /// Yields only object-valued children, either the property values of an object keyed by stat id
    /// or the elements of an array; any other kind yields nothing.
    /// </summary>
    private static IEnumerable<System.Text.Json.JsonElement> Enumerate(System.Text.Json.JsonElement root)
        => root.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Object => root.EnumerateObject().Select(item => item.Value).Where(item => item.ValueKind == System.Text.Json.JsonValueKind.Object),
            System.Text.Json.JsonValueKind.Array => root.EnumerateArray().Where(item => item.ValueKind == System.Text.Json.JsonValueKind.Object),
            _ => Array.Empty<System.Text.Json.JsonElement>()
        };
    private static string? String(System.Text.Json.JsonElement stat, string name)
        => stat.ValueKind == System.Text.Json.JsonValueKind.Object && stat.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Accepts only non-negative integers that fit in a long: 1200 is kept, while 12.5, -1 or
    /// "1200" give null.
    /// </summary>
    private static long? Number(System.Text.Json.JsonElement stat, string name)
        => stat.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt64(out var parsed) && parsed >= 0 ? parsed : null;
    /// <summary>
    /// Allows fractional values, so 29.97 frames per second is kept, while negative or string
    /// values give null.
    /// </summary>
    private static double? Fraction(System.Text.Json.JsonElement stat, string name)
        => stat.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetDouble(out var parsed) && double.IsFinite(parsed) && parsed >= 0 ? parsed : null;
}
