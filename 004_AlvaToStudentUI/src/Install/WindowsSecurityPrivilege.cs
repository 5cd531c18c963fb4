using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Enables the backup, restore, security and take-ownership privileges of the elevated process
/// token for the lifetime of the returned object, which puts the previous state back on Dispose.
/// </summary>
internal sealed class WindowsSecurityPrivilege : IDisposable
{
    private const uint TokenAdjustPrivileges = 0x0020;
    private const uint TokenQuery = 0x0008;
    private const uint PrivilegeEnabled = 0x00000002;
    private const int ErrorNotAllAssigned = 1300;
    /// <summary>
    /// The position of each name fixes where its LUID is written in the request buffer.
    /// </summary>
    private static readonly string[] PrivilegeNames =
        ["SeSecurityPrivilege", "SeBackupPrivilege", "SeRestorePrivilege", "SeTakeOwnershipPrivilege"];

    private readonly SafeAccessTokenHandle _token;
    private readonly byte[] _previousState;
    private bool _disposed;

    private WindowsSecurityPrivilege(SafeAccessTokenHandle token, byte[] previousState)
    {
        _token = token;
        _previousState = previousState;
    }

    /// <summary>
    /// Throws when the token does not hold every privilege, since the registry and service restores
    /// that need them would otherwise fail halfway.
    /// </summary>
    public static WindowsSecurityPrivilege Acquire()
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to open the process token.");
        }

        try
        {
            // TOKEN_PRIVILEGES: a count, then one LUID_AND_ATTRIBUTES (8-byte LUID, 4-byte flags) each.
            var state = new byte[4 + (12 * PrivilegeNames.Length)];
            // Four names give 4 + 12 × 4 = 52 bytes. LUID i goes at 4 + 12i and its flags at 12 +
            // 12i, for example 16 and 24 when i = 1.
            BinaryPrimitives.WriteUInt32LittleEndian(state, (uint)PrivilegeNames.Length);
            for (var index = 0; index < PrivilegeNames.Length; index++)
            {
                if (!LookupPrivilegeValue(null, PrivilegeNames[index], out var luid))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"Unknown privilege {PrivilegeNames[index]}.");
                }

                BinaryPrimitives.WriteInt64LittleEndian(state.AsSpan(4 + (12 * index)), luid);
                BinaryPrimitives.WriteUInt32LittleEndian(state.AsSpan(12 + (12 * index)), PrivilegeEnabled);
            }

            // The previous state holds at most one entry per requested privilege, so a buffer the
            // size of the request fits it.
            var previous = new byte[state.Length];
            // AdjustTokenPrivileges returns true even when some privileges are not held and
            // reports that only through error 1300. Both the return value and the last error have
            // to be checked.
            if (!AdjustTokenPrivileges(token, false, state, (uint)previous.Length, previous, out _)
                || Marshal.GetLastWin32Error() == ErrorNotAllAssigned)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "The process token does not hold the restore privileges.");
            }

            return new WindowsSecurityPrivilege(token, previous);
        }
        catch
        {
            token.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Dispose may be called more than once; only the first call writes the token.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Writing back the captured previous state returns the privileges this object changed to
        // how they were before Acquire.
        AdjustTokenPrivileges(_token, false, _previousState, 0, null, out _);
        _token.Dispose();
    }

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint desiredAccess, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW", SetLastError = true)]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(
        SafeAccessTokenHandle token,
        bool disableAllPrivileges,
        byte[] newState,
        uint bufferLength,
        byte[]? previousState,
        out uint returnLength);
}
