using System.Security.Principal;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// The owners a machine-wide install location may have: only accounts that an ordinary user cannot
/// act as.
/// </summary>
internal static class MachineInstallAclPolicy
{
    private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    /// <summary>
    /// LocalSystem, the Administrators group and TrustedInstaller are trusted; every other owner,
    /// including an administrator's own user SID, is not.
    /// </summary>
    public static bool IsTrustedOwner(SecurityIdentifier owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        return owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
            || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
            || string.Equals(owner.Value, TrustedInstallerSid, StringComparison.Ordinal);
    }
}
