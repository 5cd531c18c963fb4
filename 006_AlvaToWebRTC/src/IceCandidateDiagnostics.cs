/*
 * Sorts candidate strings into kinds: text starting with "ICE_" is a diagnostic marker, otherwise
 * the word after " typ " selects host, srflx, prflx or relay, and anything else is Unknown.
 */
using System;

namespace AlvaTo.WebRTC;

internal static class IceCandidateDiagnostics
{
    private const string GatheringCompleteDiagnostic = "ICE_GATHERING_STATE=2";

    public static IceCandidateKind Classify(string? sdp)
    {
        if (string.IsNullOrWhiteSpace(sdp)) return IceCandidateKind.Unknown;

        var value = sdp.Trim();
        // Diagnostic markers are checked before the typ search, so they never reach the type
        // switch.
        if (IsDiagnostic(value)) return IceCandidateKind.Diagnostic;

        var index = value.IndexOf(" typ ", StringComparison.OrdinalIgnoreCase);
        if (index < 0) return IceCandidateKind.Unknown;

        // Example: in "... typ srflx raddr ..." the token runs from after " typ " up to the next
        // whitespace, giving "srflx".
        var tokenStart = index + " typ ".Length;
        while (tokenStart < value.Length && char.IsWhiteSpace(value[tokenStart])) tokenStart++;

        var tokenEnd = tokenStart;
        while (tokenEnd < value.Length && !char.IsWhiteSpace(value[tokenEnd])) tokenEnd++;

        return value[tokenStart..tokenEnd].ToLowerInvariant() switch
        {
            "host" => IceCandidateKind.Host,
            "srflx" => IceCandidateKind.ServerReflexive,
            "prflx" => IceCandidateKind.PeerReflexive,
            "relay" => IceCandidateKind.Relay,
            _ => IceCandidateKind.Unknown,
        };
    }

    public static bool IsDiagnostic(string? sdp)
    {
        return !string.IsNullOrWhiteSpace(sdp) &&
               sdp.TrimStart().StartsWith("ICE_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Only the exact trimmed marker matches, whereas IsDiagnostic accepts any "ICE_" prefix.
    /// </summary>
    public static bool IsGatheringCompleteDiagnostic(string? sdp)
    {
        return !string.IsNullOrWhiteSpace(sdp) &&
               string.Equals(sdp.Trim(), GatheringCompleteDiagnostic, StringComparison.Ordinal);
    }
}
