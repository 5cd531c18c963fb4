/*
 * Inspects and removes three machine-wide registry keys left by a legacy install: one uninstall
 * entry in the 32-bit view and an App Paths entry in each view. The store turns each target into a
 * snapshot that holds the parent's owner and DACL descriptor and the leaf's raw values, subkey
 * count and descriptor. The operations class only decides on these snapshots, after passing them
 * through the metadata policy. Remove validates every target first, then re-reads and re-validates
 * each one just before deleting it. A separate entry point cleans per-user metadata for the
 * interactive user and turns any failure into false plus a log line.
 */
using System.Security.AccessControl;
using System.IO;

using Microsoft.Win32;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Data is whatever GetValue returned with expansion turned off, so REG_EXPAND_SZ text keeps its
/// unexpanded variables.
/// </summary>
internal sealed record LegacyRegistryValue(RegistryValueKind Kind, object? Data);

/// <summary>
/// SecurityDescriptor is SDDL carrying only the owner and access sections, and SubKeyCount lets the
/// policy demand an exact leaf.
/// </summary>
internal sealed record LegacyRegistryKeySnapshot(IReadOnlyDictionary<string, LegacyRegistryValue> Values, int SubKeyCount, string SecurityDescriptor);

/// <summary>
/// Both fields are null when the parent key is missing. A parent descriptor with a null Key means
/// the parent exists but the leaf does not.
/// </summary>
internal sealed record LegacyRegistryTargetSnapshot(string? ParentSecurityDescriptor, LegacyRegistryKeySnapshot? Key);

/// <summary>
/// registry32 and registry64 are base keys for the two views. They are used but never disposed
/// here, so the caller keeps ownership.
/// </summary>
internal sealed class WindowsLegacyMachineRegistryStore(RegistryKey registry32, RegistryKey registry64) : ILegacyMachineRegistryStore
{
    private readonly RegistryKey _Registry32 = registry32;

    private readonly RegistryKey _Registry64 = registry64;

    private const string UninstallParent = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    private const string AppPathsParent = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";

    /// <summary>
    /// The parent descriptor is captured even when the leaf is missing, so callers can still check
    /// who owns the parent.
    /// </summary>
    public LegacyRegistryTargetSnapshot Read(LegacyRegistryTarget target)
    {
        var (root, parentPath, leaf) = Locate(target);
        using var parent = WindowsLegacyRegistryPath.Open(root, parentPath, writable: false);
        if (parent is null)
        {
            return new(null, null);
        }

        var parentSecurity = CaptureSecurity(parent);
        using var key = WindowsLegacyRegistryPath.Open(parent, leaf, writable: false);
        if (key is null)
        {
            return new(parentSecurity, null);
        }

        // The case-insensitive comparer matches how the registry compares value names, so lookups
        // such as "DisplayName" work whatever casing is stored.
        var values = new Dictionary<string, LegacyRegistryValue>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in key.GetValueNames())
        {
            // Preserve variables and REG_SZ distinction without expanding vendor metadata.
            values.Add(name, new(key.GetValueKind(name), key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)));
        }

        return new(parentSecurity, new LegacyRegistryKeySnapshot(values, key.SubKeyCount, CaptureSecurity(key)));
    }

    /// <summary>
    /// The parent is opened writable because DeleteSubKey acts through it. The leaf is opened
    /// read-only only to confirm it exists. A missing parent or leaf returns without error.
    /// </summary>
    public void DeleteLeaf(LegacyRegistryTarget target)
    {
        var (root, parentPath, leaf) = Locate(target);
        using var parent = WindowsLegacyRegistryPath.Open(root, parentPath, writable: true);
        if (parent is null)
        {
            return;
        }

        // If the leaf has gained subkeys since it was validated, DeleteSubKey throws instead of
        // removing them.
        using var key = WindowsLegacyRegistryPath.Open(parent, leaf, writable: false);
        if (key is null)
        {
            return;
        }

        // Non-recursive deletion.
        parent.DeleteSubKey(leaf, throwOnMissingSubKey: false);
    }

    /// <summary>
    /// Maps each target to its view, parent path and leaf name. Any other enum value throws.
    /// </summary>
    private (RegistryKey Root, string ParentPath, string Leaf) Locate(LegacyRegistryTarget target) => target switch
    {
        LegacyRegistryTarget.Uninstall32 => (this._Registry32, UninstallParent, "AlvatoStudent"),
        LegacyRegistryTarget.AppPath32 => (this._Registry32, AppPathsParent, "AlvaTo4Student_React.exe"),
        LegacyRegistryTarget.AppPath64 => (this._Registry64, AppPathsParent, "AlvaTo4Student_React.exe"),
        _ => throw new ArgumentOutOfRangeException(nameof(target))
    };

    /// <summary>
    /// Only the Access and Owner sections are requested, so the SDDL has owner and DACL parts but
    /// no group or SACL.
    /// </summary>
    private static string CaptureSecurity(RegistryKey key) => key.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner).GetSecurityDescriptorSddlForm(AccessControlSections.Access | AccessControlSections.Owner);
}

/// <summary>
/// programFilesX86 is the base that LegacyMachineMigrationPolicy uses to recognize the expected
/// install layout.
/// </summary>
internal sealed class LegacyMachineRegistrationOperations(ILegacyMachineRegistryStore store, string programFilesX86)
{
    private static readonly LegacyRegistryTarget[] AllTargets = [LegacyRegistryTarget.Uninstall32, LegacyRegistryTarget.AppPath32, LegacyRegistryTarget.AppPath64];

    /// <summary>
    /// Uninstall32 comes last, so an interrupted Remove leaves the uninstall entry in place and
    /// Read still reports the registration.
    /// </summary>
    private static readonly LegacyRegistryTarget[] DeletionOrder = [LegacyRegistryTarget.AppPath32, LegacyRegistryTarget.AppPath64, LegacyRegistryTarget.Uninstall32];

    private readonly ILegacyMachineRegistryStore _Store = store;

    private readonly string _ProgramFilesX86 = programFilesX86;

    /// <summary>
    /// Only the uninstall target is read. Its parent is checked even when the leaf is missing. The
    /// method returns null when the entry is absent and throws when the entry is present but
    /// invalid.
    /// </summary>
    public LegacyMachineRegistration? Read()
    {
        var uninstall = this._Store.Read(LegacyRegistryTarget.Uninstall32);
        this.ValidateParent(uninstall);
        return uninstall.Key is null ? null : LegacyMachineRegistryMetadataPolicy.ReadUninstall(uninstall.Key);
    }

    /// <summary>
    /// The install must first match the fixed recognized layout. allowMissing only relaxes a
    /// missing Uninstall32 entry, because missing App Paths keys are always accepted.
    /// </summary>
    public void Validate(LegacyMachineInstall install, bool allowMissing)
    {
        this.ValidateExpectedInstall(install);
        foreach (var target in AllTargets)
        {
            this.ValidateTarget(target, this._Store.Read(target), install, allowMissing);
        }
    }

    /// <summary>
    /// The full validation pass runs first so nothing is deleted when any target fails. The
    /// per-target re-read then catches changes made between validation and deletion. Keys already
    /// deleted by then stay deleted.
    /// </summary>
    public void Remove(LegacyMachineInstall install)
    {
        this.Validate(install, allowMissing: true);
        foreach (var target in DeletionOrder)
        {
            var snapshot = this._Store.Read(target);
            this.ValidateTarget(target, snapshot, install, allowMissing: true);
            if (snapshot.Key is not null)
            {
                this._Store.DeleteLeaf(target);
            }
        }
    }

    /// <summary>
    /// Stops at the first present key and checks only parent ownership, not the leaf contents. A
    /// bad parent descriptor throws rather than returning false.
    /// </summary>
    public bool IsAbsent()
    {
        foreach (var target in AllTargets)
        {
            var snapshot = this._Store.Read(target);
            this.ValidateParent(snapshot);
            if (snapshot.Key is not null)
            {
                return false;
            }
        }

        return true;
    }

    private void ValidateExpectedInstall(LegacyMachineInstall install)
    {
        ArgumentNullException.ThrowIfNull(install);

        // Builds a registration from the install's own paths with fixed name, version and
        // publisher. TryRecognize then tells whether those paths form the expected layout for
        // _ProgramFilesX86, and SameInstall requires the recognized result to equal the input.
        var uninstall = new LegacyMachineRegistration("AlvatoStudent", "AlvatoStudent 1.1.0.0", "1.1.0.0", "Example Vendor Inc.", install.UninstallerPath, install.ApplicationPath, install.InstallDirectory);
        var expected = LegacyMachineMigrationPolicy.TryRecognize(uninstall, this._ProgramFilesX86);
        if (expected is null || !SameInstall(expected, install))
        {
            throw new InvalidDataException("Only the fixed, recognized legacy install is supported.");
        }
    }

    private void ValidateTarget(LegacyRegistryTarget target, LegacyRegistryTargetSnapshot snapshot, LegacyMachineInstall install, bool allowMissing)
    {
        this.ValidateParent(snapshot);
        if (snapshot.Key is null)
        {
            // A missing uninstall entry is acceptable only with allowMissing. Remove passes true,
            // so a rerun after the entry is gone does not fail.
            if (target == LegacyRegistryTarget.Uninstall32 && !allowMissing)
            {
                throw new InvalidDataException("Legacy uninstall registration is absent without recovery authority.");
            }

            return;
        }

        // For App Paths keys, only the default value is compared against the expected application
        // path.
        if (target != LegacyRegistryTarget.Uninstall32)
        {
            LegacyMachineRegistryMetadataPolicy.ValidateAppPath(snapshot.Key, install.ApplicationPath);
            return;
        }

        var uninstall = LegacyMachineRegistryMetadataPolicy.ReadUninstall(snapshot.Key);
        var recognized = LegacyMachineMigrationPolicy.TryRecognize(uninstall, this._ProgramFilesX86);
        if (recognized is null || !SameInstall(recognized, install))
        {
            throw new InvalidDataException("Legacy uninstall metadata does not match the recognized install.");
        }
    }

    /// <summary>
    /// A snapshot that has a key but no parent descriptor is refused. When both are absent there is
    /// nothing to check.
    /// </summary>
    private void ValidateParent(LegacyRegistryTargetSnapshot snapshot)
    {
        if (snapshot.ParentSecurityDescriptor is null)
        {
            if (snapshot.Key is not null)
            {
                throw new UnauthorizedAccessException("Legacy registry parent security is unavailable.");
            }

            return;
        }

        LegacyMachineRegistryMetadataPolicy.RequireTrustedOwner(snapshot.ParentSecurityDescriptor);
    }

    /// <summary>
    /// Paths are compared case-insensitively, while the version must match exactly in ordinal
    /// terms.
    /// </summary>
    private static bool SameInstall(LegacyMachineInstall left, LegacyMachineInstall right) =>
        string.Equals(left.InstallDirectory, right.InstallDirectory, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.ApplicationPath, right.ApplicationPath, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.UninstallerPath, right.UninstallerPath, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.Version, right.Version, StringComparison.Ordinal);
}

internal static class LegacyMachineRegistryMetadataPolicy
{
    /// <summary>
    /// Any value name outside this set makes ReadUninstall reject the whole key.
    /// </summary>
    private static readonly HashSet<string> UninstallValueNames =
        new(StringComparer.OrdinalIgnoreCase) { "DisplayName", "DisplayVersion", "Publisher", "UninstallString", "DisplayIcon", "InstallLocation", "URLInfoAbout", "NoModify", "NoRepair" };

    /// <summary>
    /// Checks run in order: owner and leaf, unknown names, flag types, support URL, then the
    /// required strings. For example, NoModify as REG_DWORD 1 passes, but REG_DWORD 2 or REG_SZ "1"
    /// throws.
    /// </summary>
    public static LegacyMachineRegistration ReadUninstall(LegacyRegistryKeySnapshot key)
    {
        ArgumentNullException.ThrowIfNull(key);
        ValidateLeaf(key);
        if (key.Values.Keys.Any(name => !UninstallValueNames.Contains(name)))
        {
            throw new InvalidDataException("Unexpected legacy uninstall registry value.");
        }

        // Reporting flags are optional in the historical metadata, but when present
        // they are booleans.
        foreach (var name in new[] { "NoModify", "NoRepair" })
        {
            // REG_DWORD data comes back from GetValue boxed as int, so the pattern checks kind,
            // type and value together.
            if (key.Values.TryGetValue(name, out var value) && (value.Kind != RegistryValueKind.DWord || value.Data is not int data || data is not (0 or 1)))
            {
                throw new InvalidDataException("Legacy registry flag is not a boolean REG_DWORD.");
            }
        }

        // URLInfoAbout is optional vendor metadata.
        var support = ReadString(key.Values, "URLInfoAbout", required: false);
        if (support is not null && !string.Equals(support, "https://vendor.example", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Unexpected legacy support URL.");
        }

        // Required reads never return null, so the null-forgiving operators hold. The call order
        // decides which missing value the exception names first. InstallLocation is the only
        // optional field.
        return new("AlvatoStudent", ReadString(key.Values, "DisplayName")!, ReadString(key.Values, "DisplayVersion")!, ReadString(key.Values, "Publisher")!, ReadString(key.Values, "UninstallString")!, ReadString(key.Values, "DisplayIcon")!, ReadString(key.Values, "InstallLocation", required: false));
    }

    /// <summary>
    /// The key must hold exactly one value, the unnamed default, as REG_SZ matching
    /// expectedApplication ignoring case. An extra Path value raises Count to 2 and throws.
    /// </summary>
    public static void ValidateAppPath(LegacyRegistryKeySnapshot key, string expectedApplication)
    {
        ArgumentNullException.ThrowIfNull(key);
        ValidateLeaf(key);
        if (key.Values.Count != 1 || !string.Equals(ReadString(key.Values, string.Empty), expectedApplication, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Legacy App Paths key is not the exact known application.");
        }
    }

    /// <summary>
    /// Parse failures are rethrown as UnauthorizedAccessException so every security rejection
    /// shares one exception type. The owner must pass MachineInstallAclPolicy.IsTrustedOwner, and a
    /// descriptor without a DACL is refused.
    /// </summary>
    public static void RequireTrustedOwner(string securityDescriptor)
    {
        RawSecurityDescriptor descriptor;
        try
        {
            descriptor = new RawSecurityDescriptor(securityDescriptor);
        }
        catch (ArgumentException ex)
        {
            throw new UnauthorizedAccessException("Invalid legacy registry security descriptor.", ex);
        }

        if (descriptor.Owner is null || !MachineInstallAclPolicy.IsTrustedOwner(descriptor.Owner) || descriptor.DiscretionaryAcl is null)
        {
            throw new UnauthorizedAccessException("Legacy registry key has an untrusted owner or no DACL.");
        }
    }

    /// <summary>
    /// Runs the owner check before the subkey check, so a leaf that fails both reports the security
    /// failure.
    /// </summary>
    private static void ValidateLeaf(LegacyRegistryKeySnapshot key)
    {
        RequireTrustedOwner(key.SecurityDescriptor);
        if (key.SubKeyCount != 0)
        {
            throw new InvalidDataException("Legacy registry target is not an exact leaf key.");
        }
    }

    /// <summary>
    /// A missing required value throws, and a missing optional one yields null. A present value
    /// must be REG_SZ text with no control characters. Required text must also be non-blank, while
    /// optional text may be empty.
    /// </summary>
    private static string? ReadString(IReadOnlyDictionary<string, LegacyRegistryValue> values, string name, bool required = true)
    {
        if (!values.TryGetValue(name, out var value))
        {
            return required ? throw new InvalidDataException("Required legacy registry value is missing: " + name) : null;
        }

        // Only literal REG_SZ values are lifecycle authority. This deliberately
        // rejects REG_EXPAND_SZ rather than expanding historical variables.
        if (value.Kind != RegistryValueKind.String || value.Data is not string text || text.Any(char.IsControl) || (required && string.IsNullOrWhiteSpace(text)))
        {
            throw new InvalidDataException("Legacy registry value is not a literal REG_SZ: " + name);
        }

        return text;
    }
}

internal static class WindowsLegacyMachineUserCleanup
{
    /// <summary>
    /// Every exception, including the non-interactive check, becomes false after logging only the
    /// exception type name.
    /// </summary>
    public static bool TryRun()
    {
        try
        {
            // HKCU is per-user. Running this from the service/SYSTEM context would
            // clean the wrong profile or silently miss the original interactive user.
            if (!Environment.UserInteractive)
            {
                throw new InvalidOperationException("User metadata cleanup requires the original interactive context.");
            }

            // The layout comes from the Program Files (x86) folder, and only its ApplicationPath
            // is passed to the user metadata store.
            var layout = LegacyMachineMigrationPolicy.GetFixedLayout(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            // The current-user base key is disposed when the method returns, after TryRun has
            // finished with it.
            using var currentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
            return LegacyMachineUserCleanupOperations.TryRun(new WindowsLegacyUserMetadataStore(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs), layout.ApplicationPath, currentUser), InstallHookLog.Write);
        }
        catch (Exception ex)
        {
            InstallHookLog.Write("legacy current-user metadata cleanup unavailable: " + ex.GetType().Name);
            return false;
        }
    }
}
