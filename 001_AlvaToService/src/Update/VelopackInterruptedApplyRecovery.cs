using System.Security.AccessControl;
using System.Security.Principal;

namespace AlvaTo.Service.Update;

/// <summary>
/// Recovers an interrupted machine-wide Velopack apply. Recovery never follows links
/// and requires privileged owner/ACL state on every recovery node.
/// </summary>
internal sealed class VelopackInterruptedApplyRecovery(
    string root,
    string current,
    string packages,
    VelopackFullPackageExpectation installed,
    Func<FileSystemInfo, bool>? isSafe = null)
{
    private const string LockName = ".velopack_lock";
    private const string TempRootName = "VelopackTemp";
    private const int MaximumNodes = 20_000;
    private readonly string _root = Path.GetFullPath(root);
    private readonly string _current = Path.GetFullPath(current);
    private readonly string _packages = Path.GetFullPath(packages);
    private readonly VelopackFullPackageExpectation _installed = installed;
    private readonly Func<FileSystemInfo, bool> _isSafe = isSafe ?? VelopackMachinePathSecurity.IsSafe;

    /// <summary>
    /// Order matters. First the topology and ACLs are checked, then the packages lock is held
    /// exclusively, then the installed manifest is verified, and only then is residue deleted. Any
    /// failure throws and leaves everything in place.
    /// </summary>
    public void Recover()
    {
        // current and packages must be direct children of root with exactly these names. The
        // parent compare ignores case; the name compare does not.
        RequireExactChild(_root, _current, "current");
        RequireExactChild(_root, _packages, "packages");
        ValidateNode(new DirectoryInfo(_root), directory: true);
        ValidateNode(new DirectoryInfo(_packages), directory: true);

        string lockPath = Path.Combine(_packages, LockName);
        // The lock file must already exist, because FileMode.Open never creates it.
        ValidateNode(new FileInfo(lockPath), directory: false);
        using FileStream updateLock = new(
            lockPath,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.None,
            1,
            FileOptions.WriteThrough);
        // The lock is checked again once the handle is open, so the checks also hold for the file
        // now held open.
        ValidateNode(new FileInfo(lockPath), directory: false);
        ValidateNode(new DirectoryInfo(_current), directory: true);
        // Every directory under current must be in the baseline set, and the walk stops past
        // MaximumNodes.
        ValidateTree(_current, requireBaselineDirectories: true);

        // Verify the installed root manifest before deleting untrusted residue.
        // Residue deletion never follows links.
        string currentManifest = Path.Combine(_current, "sq.version");
        ValidateNode(new FileInfo(currentManifest), directory: false);
        VelopackFullPackagePolicy.ValidateInstalledManifest(currentManifest, _installed);
        // The list is materialized once, so the set validated here is the same set deleted later.
        FileSystemInfo[] validationFiles = [.. new DirectoryInfo(_packages).EnumerateFileSystemInfos("*.validate")];
        foreach (FileSystemInfo residue in validationFiles)
        {
            // Any *.validate entry that is a directory or has an unexpected name aborts recovery
            // instead of being skipped.
            if (residue is not FileInfo || !VelopackInterruptedApplyPolicy.IsValidationResidueName(residue.Name))
                throw new InvalidDataException($"Unexpected validation residue is preserved: '{residue.Name}'.");
            ValidateNode(residue, directory: false);
        }

        string temp = Path.Combine(_packages, TempRootName);
        // With no temp root, only the validation files are residue.
        if (!Directory.Exists(temp))
        {
            foreach (FileSystemInfo residue in validationFiles) residue.Delete();
            return;
        }
        ValidateNode(new DirectoryInfo(temp), directory: true);
        FileSystemInfo[] temporaryFiles = [.. new DirectoryInfo(temp).EnumerateFileSystemInfos()];
        foreach (FileSystemInfo residue in temporaryFiles)
        {
            // Only directories with recognized temp names may sit under VelopackTemp. Any other
            // entry aborts before anything is deleted.
            if (residue is not DirectoryInfo directory ||
                !VelopackInterruptedApplyPolicy.IsTemporaryDirectoryName(directory.Name))
            {
                throw new InvalidDataException($"Unexpected VelopackTemp child is preserved: '{residue.Name}'.");
            }
            ValidateTree(directory.FullName, requireBaselineDirectories: true);
        }
        // Deletion starts only after every temp tree has passed validation, so a validation
        // failure deletes nothing.
        foreach (FileSystemInfo residue in validationFiles) residue.Delete();
        foreach (DirectoryInfo residue in temporaryFiles.Cast<DirectoryInfo>())
            DeleteValidatedTreeNoFollow(residue.FullName);
    }

    /// <summary>
    /// This is an iterative walk with an explicit stack. Popped directories and enumerated entries
    /// both count toward MaximumNodes, so a directory holding 3 files counts 4, and a subdirectory
    /// counts twice.
    /// </summary>
    private void ValidateTree(string root, bool requireBaselineDirectories)
    {
        string validatedRoot = Path.GetFullPath(root);
        Stack<DirectoryInfo> pending = [];
        pending.Push(new DirectoryInfo(validatedRoot));
        int nodes = 0;
        while (pending.Count > 0)
        {
            DirectoryInfo directory = pending.Pop();
            ValidateNode(directory, directory: true);
            if (++nodes > MaximumNodes) throw new InvalidDataException("Velopack recovery tree is too large.");
            // The walk root yields ".", so the baseline set must accept it for the walk to
            // proceed.
            string relative = Path.GetRelativePath(validatedRoot, directory.FullName);
            if (requireBaselineDirectories &&
                !VelopackInterruptedApplyPolicy.IsBaselineRelativeDirectory(relative))
                throw new InvalidDataException($"Velopack tree directory is outside the MSI baseline: '{relative}'.");
            foreach (FileSystemInfo entry in directory.EnumerateFileSystemInfos())
            {
                if (++nodes > MaximumNodes) throw new InvalidDataException("Velopack recovery tree is too large.");
                if (entry is DirectoryInfo child) pending.Push(child);
                else ValidateNode(entry, directory: false);
            }
        }
    }

    private void ValidateNode(FileSystemInfo node, bool directory)
    {
        // Refresh drops cached attributes so the checks see the current state on disk.
        node.Refresh();
        // Reparse points are rejected outright, so links and junctions are never followed. The
        // node kind must also match what the caller expects.
        if (!node.Exists || (node.Attributes & FileAttributes.ReparsePoint) != 0 ||
            ((node.Attributes & FileAttributes.Directory) != 0) != directory || !_isSafe(node))
            throw new UnauthorizedAccessException($"Unsafe Velopack recovery node is preserved: '{node.FullName}'.");
    }

    /// <summary>
    /// This only recurses through trees already validated as free of reparse points. A
    /// non-recursive Directory.Delete throws if an entry appeared after enumeration.
    /// </summary>
    private static void DeleteValidatedTreeNoFollow(string root)
    {
        foreach (string file in Directory.EnumerateFiles(root)) File.Delete(file);
        foreach (string directory in Directory.EnumerateDirectories(root)) DeleteValidatedTreeNoFollow(directory);
        Directory.Delete(root, recursive: false);
    }

    /// <summary>
    /// The parent of the full path is compared case-insensitively, and the leaf name ordinally.
    /// </summary>
    private static void RequireExactChild(string parent, string child, string name)
    {
        if (!string.Equals(Path.GetDirectoryName(child), parent, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(child), name, StringComparison.Ordinal))
            throw new InvalidDataException($"Velopack '{name}' is not the exact application-root child.");
    }
}

internal sealed class WindowsVelopackPackagePathPolicy : IVelopackPackagePathPolicy
{
    public string ValidateExistingPackagesDirectory(string packagesDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagesDirectory);
        string directory = Path.GetFullPath(packagesDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var info = new DirectoryInfo(directory);
        if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 ||
            !VelopackMachinePathSecurity.IsSafe(info))
            throw new UnauthorizedAccessException("Velopack packages directory is missing, reparsed, or has an unsafe owner/ACL.");
        return directory;
    }

    public string ValidateDirectChild(string packagesDirectory, string path, bool mustExist)
    {
        string directory = ValidateExistingPackagesDirectory(packagesDirectory);
        string fullPath = Path.GetFullPath(path);
        string? parent = Path.GetDirectoryName(fullPath)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string name = Path.GetFileName(fullPath);
        if (!string.Equals(parent, directory, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(name) || name.Contains(':', StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Velopack package path is not a direct packages-directory child.");
        if (File.Exists(fullPath))
        {
            var info = new FileInfo(fullPath);
            FileAttributes attributes = File.GetAttributes(fullPath);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new UnauthorizedAccessException("Velopack package file is not a no-follow regular file.");
            if (!VelopackMachinePathSecurity.IsSafe(info))
                throw new UnauthorizedAccessException("Velopack package file owner or ACL is unsafe.");
        }
        else if (Directory.Exists(fullPath) || mustExist)
        {
            throw new FileNotFoundException("Velopack package file is missing or not regular.", fullPath);
        }
        return fullPath;
    }
}

internal static class VelopackMachinePathSecurity
{
    /// <summary>
    /// Reads the live ACL. A node that is neither a file nor a directory throws.
    /// </summary>
    public static bool IsSafe(FileSystemInfo node)
    {
        FileSystemSecurity security = node switch
        {
            DirectoryInfo directory => directory.GetAccessControl(),
            FileInfo file => file.GetAccessControl(),
            _ => throw new ArgumentOutOfRangeException(nameof(node)),
        };
        return IsSafeDescriptor(security);
    }

    public static bool IsSafeDescriptor(FileSystemSecurity security)
    {
        ArgumentNullException.ThrowIfNull(security);
        var descriptor = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
        // A null DACL grants access to everyone, so it is treated as unsafe.
        if (descriptor.DiscretionaryAcl == null) return false;
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !IsPrivileged(owner))
            return false;
        // Both inherited and explicit rules are checked. Deny rules never make a node unsafe. An
        // Allow rule that grants any write-type right to a non-privileged SID does, except for the
        // CreatorOwner case below.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            FileSystemRights writeRights = rule.FileSystemRights & (FileSystemRights.CreateFiles |
                FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes |
                FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership);
            uint rights = (uint)rule.FileSystemRights;
            if (rule.AccessControlType == AccessControlType.Allow &&
                (writeRights != 0 || (rights & 0x10000000U) != 0 || (rights & 0x40000000U) != 0) &&
                !IsPrivileged((SecurityIdentifier)rule.IdentityReference))
            {
                // CreatorOwner is trusted only as an inherited, inherit-only carrier on
                // directories; direct CO ACEs and other broad rights remain fail-closed.
                if (!(security is DirectorySecurity &&
                    ((SecurityIdentifier)rule.IdentityReference).IsWellKnown(WellKnownSidType.CreatorOwnerSid) &&
                    rule.IsInherited &&
                    rule.PropagationFlags == PropagationFlags.InheritOnly &&
                    rule.InheritanceFlags == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit)))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Privileged means LocalSystem, Administrators, or the single SID listed here.
    /// </summary>
    private static bool IsPrivileged(SecurityIdentifier sid) =>
        sid.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
        sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
        string.Equals(sid.Value, "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464", StringComparison.Ordinal);
}
