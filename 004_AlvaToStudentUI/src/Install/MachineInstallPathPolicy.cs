using System.Security.AccessControl;
using System.Security.Principal;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Checks that a machine install lives under Program Files and that no ordinary user can change
/// any part of it before LocalSystem services are pointed at its executables.
/// </summary>
internal static class MachineInstallPathPolicy
{
    private const FileSystemRights WriteRights =
        FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes
        | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership
        // GENERIC_ALL and GENERIC_WRITE, which can appear unmapped in an ACE.
        | (FileSystemRights)0x10000000 | (FileSystemRights)0x40000000;

    /// <summary>
    /// True when the directory is strictly below the 64-bit Program Files folder, compared after
    /// normalising and ignoring case; Program Files itself does not count.
    /// </summary>
    public static bool IsProtectedMachineInstallDirectory(string directory)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(programFiles))
        {
            return false;
        }

        try
        {
            var full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var root = Path.GetFullPath(programFiles).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Walks the Velopack root above the install folder, the install folder and its whole tree.
    /// Every node needs a trusted owner, no node may be a link, and no allow entry may grant write
    /// access to Everyone, Authenticated Users, Users, Interactive or the given unprivileged user.
    /// Every protected file must exist.
    /// </summary>
    public static bool IsSecureMachineInstallDirectory(
        string directory,
        string[] protectedFiles,
        SecurityIdentifier? currentUserSid)
    {
        if (!IsProtectedMachineInstallDirectory(directory) || protectedFiles.Any(file => !File.Exists(file)))
        {
            return false;
        }

        var install = new DirectoryInfo(directory);
        if (install.Parent is not { } velopackRoot)
        {
            return false;
        }

        var nodes = new FileSystemInfo[] { velopackRoot, install }.Concat(install.EnumerateFileSystemInfos(
            "*",
            new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0, IgnoreInaccessible = false }));
        // The walk stops at the first link, before the enumeration can descend into it.
        return nodes.All(node => (node.Attributes & FileAttributes.ReparsePoint) == 0 && IsSecureNode(node, currentUserSid));
    }

    private static bool IsSecureNode(FileSystemInfo node, SecurityIdentifier? currentUserSid)
    {
        const AccessControlSections sections = AccessControlSections.Owner | AccessControlSections.Access;
        FileSystemSecurity security = node is DirectoryInfo directory
            ? directory.GetAccessControl(sections)
            : ((FileInfo)node).GetAccessControl(sections);
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner
            || !MachineInstallAclPolicy.IsTrustedOwner(owner))
        {
            return false;
        }

        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Inherit-only entries apply to children, which the walk checks on their own.
            if (rule.AccessControlType != AccessControlType.Allow
                || (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0
                || (rule.FileSystemRights & WriteRights) == 0
                || rule.IdentityReference is not SecurityIdentifier sid)
            {
                continue;
            }

            if (sid.IsWellKnown(WellKnownSidType.WorldSid)
                || sid.IsWellKnown(WellKnownSidType.AuthenticatedUserSid)
                || sid.IsWellKnown(WellKnownSidType.BuiltinUsersSid)
                || sid.IsWellKnown(WellKnownSidType.InteractiveSid)
                || (currentUserSid is not null && sid.Equals(currentUserSid)))
            {
                return false;
            }
        }

        return true;
    }
}
