/*
 * Finds the selected ICE candidate pair in a getStats() document and summarizes it as an
 * RtcStatsIceRoute of candidate types, protocol, local network type and pair state. Stats are
 * first flattened into id/value entries and indexed by id. A transport's selectedCandidatePairId
 * is tried first, then any pair whose own flags mark it selected. The chosen pair's local and
 * remote candidate ids are resolved through the same index. Reads go through lenient helpers that
 * return null for missing, blank or mistyped values, so a partial document yields "unknown" fields
 * or a null route.
 */
using System.Text.Json;

namespace AlvaTo.WebRTC;

/// <summary>
/// Turns one libdatachannel getStats() document into an immutable ICE route summary.
/// This parser never retains peers, SDP, or the raw JSON after it returns.
/// </summary>
public static class RtcStatsIceRouteDiagnostics
{
    public static RtcStatsIceRoute? TryParseSelectedRoute(string? statsJson)
    {
        // Blank input and malformed JSON both give null rather than throwing.
        if (string.IsNullOrWhiteSpace(statsJson)) return null;
        try
        {
            using var document = JsonDocument.Parse(statsJson);
            return TryParseSelectedRoute(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static RtcStatsIceRoute? TryParseSelectedRoute(JsonElement statsRoot)
    {
        // The entries are materialized once, so the id index and the transport and pair scans all
        // read the same entries.
        var stats = EnumerateStats(statsRoot).ToArray();
        // Entries without an id are left out of the index, and when two entries share an id the
        // first one in document order wins.
        var byId = stats
            .Where(stat => stat.Id.Length > 0)
            .GroupBy(stat => stat.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.Ordinal);
        var transports = stats.Select(stat => stat.Value).Where(IsTransport);
        var candidatePairs = stats.Select(stat => stat.Value).Where(IsCandidatePair);
        // OrderByDescending on a bool is stable, so selected pairs come first and keep their
        // document order; the fallback loop takes the first of them.
        var orderedPairs = candidatePairs
            .OrderByDescending(IsSelectedPair)
            .ToArray();

        // Prefer the transport's direct selection; fall back to a selected candidate pair
        // when an implementation omits transport.
        foreach (var transport in transports)
        {
            var selectedPairId = GetOptionalString(transport, "selectedCandidatePairId");
            // A transport that points at a missing id or at a stat that is not a pair is skipped,
            // and the next transport is tried before falling back to the pair flags.
            if (selectedPairId != null && byId.TryGetValue(selectedPairId, out var selectedPair) &&
                IsCandidatePair(selectedPair))
                return BuildRoute(selectedPair, byId);
        }

        foreach (var pair in orderedPairs)
        {
            if (IsSelectedPair(pair)) return BuildRoute(pair, byId);
        }

        return null;
    }

    private static RtcStatsIceRoute? BuildRoute(JsonElement pair, Dictionary<string, JsonElement> byId)
    {
        var localCandidate = TryGetCandidate(pair, byId, "localCandidateId");
        var remoteCandidate = TryGetCandidate(pair, byId, "remoteCandidateId");

        // Missing candidates turn into "unknown" types; the protocol comes from the local
        // candidate first, then from the remote one.
        return new RtcStatsIceRoute(
            GetOptionalString(localCandidate, "candidateType") ?? "unknown",
            GetOptionalString(remoteCandidate, "candidateType") ?? "unknown",
            GetOptionalString(localCandidate, "protocol") ?? GetOptionalString(remoteCandidate, "protocol") ?? "unknown",
            GetOptionalString(localCandidate, "networkType"),
            GetOptionalString(pair, "state"));
    }

    private static JsonElement? TryGetCandidate(
        JsonElement pair,
        Dictionary<string, JsonElement> byId,
        string idPropertyName)
    {
        var candidateId = GetOptionalString(pair, idPropertyName);
        return candidateId != null && byId.TryGetValue(candidateId, out var candidate) ? candidate : null;
    }

    private static bool IsCandidatePair(JsonElement stat)
        => string.Equals(GetOptionalString(stat, "type"), "candidate-pair", StringComparison.OrdinalIgnoreCase);

    private static bool IsTransport(JsonElement stat)
        => string.Equals(GetOptionalString(stat, "type"), "transport", StringComparison.OrdinalIgnoreCase);

    private static bool IsSelectedPair(JsonElement stat)
    {
        // For example, {"nominated":"1","state":"Succeeded"} counts as selected, while a nominated
        // pair whose state is "in-progress" does not.
        if (GetOptionalBool(stat, "selected") == true) return true;
        return GetOptionalBool(stat, "nominated") == true &&
               string.Equals(GetOptionalString(stat, "state"), "succeeded", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Array elements take their id only from an "id" member, otherwise empty; object entries fall
    /// back to the property key, so {"CP1":{"type":"candidate-pair"}} gets the id "CP1".
    /// </summary>
    private static IEnumerable<NamedRtcStat> EnumerateStats(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (var stat in root.EnumerateArray())
            {
                if (stat.ValueKind == JsonValueKind.Object)
                    yield return new NamedRtcStat(GetOptionalString(stat, "id") ?? string.Empty, stat);
            }
            yield break;
        }
        if (root.ValueKind != JsonValueKind.Object) yield break;

        // getStats() is normally an object keyed by stat id; prefer an id inside each value
        // and fall back to the key.
        foreach (var property in root.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Object)
                yield return new NamedRtcStat(GetOptionalString(property.Value, "id") ?? property.Name, property.Value);
        }
    }

    private readonly record struct NamedRtcStat(string Id, JsonElement Value);

    private static string? GetOptionalString(JsonElement? stat, string name)
    {
        if (stat is not { ValueKind: JsonValueKind.Object } value) return null;
        // Whitespace-only strings count as absent, so " " falls through to "unknown" or to the
        // property-key fallback.
        return value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() is { } text && !string.IsNullOrWhiteSpace(text) ? text : null
            : null;
    }

    private static bool? GetOptionalBool(JsonElement stat, string name)
    {
        // JSON booleans, the numbers 0 and 1, and strings are accepted; any other number, such as
        // 2, gives null.
        if (!stat.TryGetProperty(name, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number when value.TryGetInt32(out var number) && number is 0 or 1 => number == 1,
            JsonValueKind.String => TryParseStringBoolean(value.GetString()),
            _ => null
        };
    }

    private static bool? TryParseStringBoolean(string? raw)
    {
        var trimmed = raw?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        // bool.TryParse ignores case, so "TRUE" and "false" parse, and "1" and "0" are also
        // accepted; anything else gives null.
        return bool.TryParse(trimmed, out var parsed) ? parsed :
            trimmed switch { "1" => true, "0" => false, _ => null };
    }
}
