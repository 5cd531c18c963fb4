/*
 * Decides whether the ICE route in a start payload uses a host candidate. It returns null when
 * there is no iceRoute object. Otherwise it returns the explicit usesHostCandidate flag if
 * present, or else infers the answer from the local and remote candidate types.
 */
using System.Text.Json;
using AlvaTo.Service.Backend;

namespace AlvaTo.Service.Media;

/// <summary>
/// Reads the <c>iceRoute</c> object of a start payload:
/// <c>usesHostCandidate</c> plus optional <c>localCandidateType</c> / <c>remoteCandidateType</c>.
/// </summary>
internal static class StreamQualityIceRoutePolicy
{
    public static bool? ResolveUsesHostCandidate(JsonElement payload)
    {
        var iceRoute = JsonPayloadFieldReader.TryGetObject(payload, "iceRoute");
        if (iceRoute is null) return null;

        var explicitHost = JsonPayloadFieldReader.TryGetBoolean(
            iceRoute.Value,
            "usesHostCandidate");
        // An explicit flag wins, even if the candidate types would say otherwise.
        if (explicitHost is not null) return explicitHost;

        var local = JsonPayloadFieldReader.TryGetString(
            iceRoute.Value,
            "localCandidateType",
            true);
        var remote = JsonPayloadFieldReader.TryGetString(
            iceRoute.Value,
            "remoteCandidateType",
            true);
        // Null means unknown and is returned only when neither type is host, srflx, prflx or
        // relay. Example: local "relay" with remote missing gives false; local "HOST" gives true;
        // both "foo" gives null.
        if (!IsKnownCandidateType(local) && !IsKnownCandidateType(remote))
            return null;

        return IsHostCandidate(local) || IsHostCandidate(remote);
    }

    private static bool IsHostCandidate(string? candidateType)
        => string.Equals(candidateType, "host", StringComparison.OrdinalIgnoreCase);

    private static bool IsKnownCandidateType(string? candidateType)
        => candidateType is not null && (
            candidateType.Equals("host", StringComparison.OrdinalIgnoreCase) ||
            candidateType.Equals("srflx", StringComparison.OrdinalIgnoreCase) ||
            candidateType.Equals("prflx", StringComparison.OrdinalIgnoreCase) ||
            candidateType.Equals("relay", StringComparison.OrdinalIgnoreCase));
}
