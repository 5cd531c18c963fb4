using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// A service control manager or service handle, opened with only the access a step needs, plus the
/// QueryServiceConfig2/ChangeServiceConfig2 calls shared by the service runtimes.
/// </summary>
internal sealed class WindowsServiceHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public const uint ServiceQueryConfig = 0x0001;
    public const uint ServiceChangeConfig = 0x0002;
    public const uint ServiceQueryStatus = 0x0004;
    public const uint Delete = 0x00010000;
    public const uint ReadControl = 0x00020000;
    public const uint WriteDac = 0x00040000;
    public const uint WriteOwner = 0x00080000;
    public const uint ManagerConnect = 0x0001;
    public const uint ManagerCreateService = 0x0002;
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// The marshaller uses this constructor to return the handle type from the P/Invoke calls. The
    /// handle is owned and closed on release.
    /// </summary>
    public WindowsServiceHandle()
        : base(true)
    {
    }

    /// <summary>Opens the local service control manager.</summary>
    public static WindowsServiceHandle OpenManager(uint access)
    {
        // Null machine and database names select the local computer's active service database.
        var manager = OpenSCManager(null, null, access);
        return manager.IsInvalid
            ? throw Fail(manager, "Unable to open the service control manager.")
            : manager;
    }

    /// <summary>
    /// Opens one service. A missing service throws Win32Exception with native error 1060.
    /// </summary>
    public static WindowsServiceHandle Open(string serviceName, uint access)
    {
        // The manager handle is needed only to open the service and is closed when Open returns.
        using var manager = OpenManager(ManagerConnect);
        var service = OpenService(manager, serviceName, access);
        return service.IsInvalid
            ? throw Fail(service, $"Unable to open service '{serviceName}'.")
            : service;
    }

    /// <summary>
    /// Reads one QueryServiceConfig2 level into a native buffer and parses it while the buffer, and
    /// every pointer inside it, is still alive.
    /// </summary>
    public T QueryConfig2<T>(uint level, Func<nint, T> parse)
    {
        // With a zero-size buffer the call must fail with 122 and report the needed size. Success
        // or any other error means the level cannot be read this way.
        if (QueryServiceConfig2(this, level, 0, 0, out var needed)
            || Marshal.GetLastWin32Error() != ErrorInsufficientBuffer)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Unable to size service configuration level {level}.");
        }

        // The checked cast makes an oversized length throw instead of wrapping into a negative
        // allocation size.
        var buffer = Marshal.AllocHGlobal(checked((int)needed));
        try
        {
            if (!QueryServiceConfig2(this, level, buffer, needed, out _))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Unable to read service configuration level {level}.");
            }

            // Parse must copy out everything it needs. The strings and arrays pointed to from
            // inside the buffer are freed with it below.
            return parse(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Writes one ChangeServiceConfig2 level from an already built native structure.</summary>
    public void ChangeConfig2(uint level, nint info)
    {
        if (!ChangeServiceConfig2(this, level, info))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Unable to change service configuration level {level}.");
        }
    }

    /// <summary>Writes one ChangeServiceConfig2 level from a blittable structure.</summary>
    public void ChangeConfig2<T>(uint level, T value)
        where T : struct
    {
        var buffer = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        try
        {
            // The buffer was just allocated and holds no earlier structure, so nothing is released
            // first.
            Marshal.StructureToPtr(value, buffer, false);
            ChangeConfig2(level, buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    protected override bool ReleaseHandle() => CloseServiceHandle(handle);

    private static Win32Exception Fail(WindowsServiceHandle handle, string message)
    {
        // The last error is read before Dispose, because closing the handle can overwrite it.
        var error = Marshal.GetLastWin32Error();
        handle.Dispose();
        return new Win32Exception(error, message);
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW", SetLastError = true)]
    private static extern WindowsServiceHandle OpenSCManager(string? machineName, string? databaseName, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW", SetLastError = true)]
    private static extern WindowsServiceHandle OpenService(WindowsServiceHandle manager, string serviceName, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryServiceConfig2W", SetLastError = true)]
    private static extern bool QueryServiceConfig2(WindowsServiceHandle service, uint infoLevel, nint buffer, uint bufferSize, out uint bytesNeeded);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
    private static extern bool ChangeServiceConfig2(WindowsServiceHandle service, uint infoLevel, nint info);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);
}
