namespace AlvaTo.Service.Guards.Network;

internal enum WfpNetworkEnforcementKind
{
    /// <summary>
    /// None is the zero value, so an unset kind means no enforcement mode.
    /// </summary>
    None,
    Blocklist,
    Allowlist,
}
