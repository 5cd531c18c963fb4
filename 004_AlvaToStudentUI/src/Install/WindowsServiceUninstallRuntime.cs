using System.ComponentModel;
using System.Runtime.InteropServices;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// The service control manager for removal: the same queries, stop and kill steps as the install
/// runtime, with delete in place of create and configure.
/// </summary>
internal sealed class WindowsServiceUninstallRuntime : IServiceUninstallRuntime
{
    private const int ErrorServiceDoesNotExist = 1060;
    private const int ErrorServiceMarkedForDelete = 1072;
    private readonly WindowsMachineServiceRuntime _services = new();

    public MachineServiceSnapshot Query(string serviceName) => _services.Query(serviceName);

    public IServiceProcessLease? TryHoldServiceProcess(string serviceName, MachineServiceSnapshot expectedSnapshot)
        => _services.TryHoldServiceProcess(serviceName, expectedSnapshot);

    public void RequestStop(string serviceName, int timeoutMilliseconds)
        => _services.RequestStop(serviceName, timeoutMilliseconds);

    public void KillHeldServiceProcess(string serviceName, IServiceProcessLease processLease, int timeoutMilliseconds)
        => _services.KillHeldServiceProcess(serviceName, processLease, timeoutMilliseconds);

    /// <summary>
    /// Marks the service for deletion; the service manager removes it once the last handle closes.
    /// A service already gone or already marked is not an error.
    /// </summary>
    public void RequestDelete(string serviceName, int timeoutMilliseconds)
    {
        try
        {
            using var service = WindowsServiceHandle.Open(serviceName, WindowsServiceHandle.Delete);
            if (!DeleteService(service) && Marshal.GetLastWin32Error() is not ErrorServiceMarkedForDelete and var error)
            {
                throw new Win32Exception(error, $"Unable to delete service '{serviceName}'.");
            }
        }
        catch (Win32Exception error) when (error.NativeErrorCode == ErrorServiceDoesNotExist)
        {
        }
    }

    public void Delay(TimeSpan delay) => _services.Delay(delay);

    public long GetTimestamp() => _services.GetTimestamp();

    public TimeSpan ElapsedSince(long startedAtTimestamp) => _services.ElapsedSince(startedAtTimestamp);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(WindowsServiceHandle service);
}
