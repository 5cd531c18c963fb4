using AlvaTo.Service.Policy;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Wire-mode slice of <see cref="ProctoringWebControlPayloadSourcePolicy"/>.
/// Lowercase-and-trim mode mapping with the blockAllWeb alias-force-to-Allowlist branch
/// (a blocklist alias together with blockAllWeb=true would be a contradictory under-block,
/// so the safe Allowlist is forced).
/// </summary>
internal static class ProctoringWebPolicyModeWirePolicy
{
    /// <summary>
    /// Maps a raw wire mode (trimmed, lowercased) to a web policy mode; unknown or empty modes yield null.
    /// </summary>
    public static ProctoringWebPolicyMode? ResolveUrlPolicyMode(string? rawMode, bool? blockAllWeb)
    {
        var normalized = rawMode?.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
            return null;
        // The force applies only when blockAllWeb is exactly true. With null or false, a blocklist
        // alias maps to Blocklist as usual.
        if (blockAllWeb == true && IsBlocklistAlias(normalized))
            return ProctoringWebPolicyMode.Allowlist;

        return normalized switch
        {
            "whitelist" or "allowlist" or "allow" => ProctoringWebPolicyMode.Allowlist,
            "blacklist" or "blocklist" or "block" => ProctoringWebPolicyMode.Blocklist,
            _ => null,
        };
    }

    /// <summary>
    /// Every mode other than Blocklist is sent as "allowlist", so a newly added mode would go out
    /// under that name.
    /// </summary>
    public static string ToWireName(ProctoringWebPolicyMode mode) => mode switch
    {
        ProctoringWebPolicyMode.Blocklist => "blocklist",
        _ => "allowlist",
    };

    private static bool IsBlocklistAlias(string mode)
        => mode is "blacklist" or "blocklist" or "block";
}
