using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Reads and writes a service object's owner, group and DACL as SDDL. The SACL is left out, so
/// reading needs only READ_CONTROL, which ordinary users hold on services.
/// </summary>
internal static class WindowsServiceSecurityDescriptorRuntime
{
    private const uint OwnerSecurityInformation = 0x1;
    private const uint GroupSecurityInformation = 0x2;
    private const uint DaclSecurityInformation = 0x4;
    private const AccessControlSections Sections =
        AccessControlSections.Owner | AccessControlSections.Group | AccessControlSections.Access;
    private const int ErrorInsufficientBuffer = 122;

    public static string Query(string serviceName)
    {
        using var service = WindowsServiceHandle.Open(serviceName, WindowsServiceHandle.ReadControl);
        const uint information = OwnerSecurityInformation | GroupSecurityInformation | DaclSecurityInformation;
        // The first call has no buffer and must fail with insufficient-buffer, reporting the size.
        // Success or any other error is a real failure.
        if (QueryServiceObjectSecurity(service, information, null, 0, out var needed)
            || Marshal.GetLastWin32Error() != ErrorInsufficientBuffer)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Unable to size service '{serviceName}' security.");
        }

        var buffer = new byte[needed];
        if (!QueryServiceObjectSecurity(service, information, buffer, needed, out _))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Unable to read service '{serviceName}' security.");
        }

        // The SDDL covers only the owner, group and DACL, matching the flags that were queried.
        return new RawSecurityDescriptor(buffer, 0).GetSddlForm(Sections);
    }

    /// <summary>
    /// Only the parts present in the SDDL are written. Setting an owner other than the caller needs
    /// the restore privilege, which is held for the call.
    /// </summary>
    public static void Restore(string serviceName, string securityDescriptorSddl)
    {
        var descriptor = new RawSecurityDescriptor(securityDescriptorSddl);
        // Only the sections present in the SDDL are flagged, so a missing part leaves the
        // service's current value as it is.
        var information = (descriptor.Owner is null ? 0 : OwnerSecurityInformation)
            | (descriptor.Group is null ? 0 : GroupSecurityInformation)
            | (descriptor.DiscretionaryAcl is null ? 0 : DaclSecurityInformation);
        // The binary form is what SetServiceObjectSecurity takes.
        var binary = new byte[descriptor.BinaryLength];
        descriptor.GetBinaryForm(binary, 0);
        // Declared before the handle, so the privilege is held across both open and set and is
        // released last.
        using var privilege = WindowsSecurityPrivilege.Acquire();
        using var service = WindowsServiceHandle.Open(
            serviceName,
            WindowsServiceHandle.WriteDac | WindowsServiceHandle.WriteOwner);
        if (!SetServiceObjectSecurity(service, information, binary))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Unable to restore service '{serviceName}' security.");
        }
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceObjectSecurity(
        WindowsServiceHandle service,
        uint securityInformation,
        byte[]? securityDescriptor,
        uint bufferSize,
        out uint bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceObjectSecurity(
        WindowsServiceHandle service,
        uint securityInformation,
        byte[] securityDescriptor);
}
