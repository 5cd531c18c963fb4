using System.Security.AccessControl;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Captures and restores the system hosts file: its bytes, owner, group, DACL and attributes.
/// </summary>
internal static class WindowsHostsRollbackRuntime
{
    private const AccessControlSections Sections =
        AccessControlSections.Owner | AccessControlSections.Group | AccessControlSections.Access;

    /// <summary>The hosts file under the system directory.</summary>
    internal static string HostsPath => Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

    /// <summary>
    /// A missing file is captured with no contents, descriptor or attributes; a file over the
    /// rollback size cap is refused.
    /// </summary>
    public static MachineHostsFileState Capture()
    {
        var file = new FileInfo(HostsPath);
        if (!file.Exists)
        {
            return new(false, null!, null!, null);
        }

        if (file.Length > MachineUninstallRollbackPolicy.MaximumHostsBytes)
        {
            throw new InvalidDataException("Hosts file exceeds the rollback size limit.");
        }

        return new(
            true,
            File.ReadAllBytes(file.FullName),
            file.GetAccessControl(Sections).GetSecurityDescriptorSddlForm(Sections),
            file.Attributes);
    }

    /// <summary>
    /// Attributes are cleared before writing so a read-only hosts file can be rewritten, and set
    /// again last, after the bytes and the descriptor.
    /// </summary>
    public static void Restore(MachineHostsFileState hostsFile)
    {
        ArgumentNullException.ThrowIfNull(hostsFile);
        var file = new FileInfo(HostsPath);
        if (file.Exists)
        {
            file.Attributes = FileAttributes.Normal;
        }

        if (!hostsFile.Existed)
        {
            file.Delete();
            return;
        }

        using var privilege = WindowsSecurityPrivilege.Acquire();
        File.WriteAllBytes(file.FullName, hostsFile.Contents);
        var security = new FileSecurity();
        security.SetSecurityDescriptorSddlForm(hostsFile.SecurityDescriptorSddl, Sections);
        file.SetAccessControl(security);
        File.SetAttributes(file.FullName, hostsFile.Attributes ?? FileAttributes.Normal);
    }
}
