using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// The service control manager as the installer sees it: lifecycle state and registration of a
/// service, and the stop, kill, create, configure and start steps the reconciler drives.
/// </summary>
internal sealed class WindowsMachineServiceRuntime : IMachineServiceRuntime
{
    private const string ServicesPath = @"SYSTEM\CurrentControlSet\Services\";
    private const uint ServiceStart = 0x0010;
    private const uint ServiceStop = 0x0020;
    private const uint ControlStop = 1;
    private const uint StateStopped = 1;
    private const uint StateRunning = 4;
    private const uint Win32OwnProcess = 0x10;
    private const uint Win32ShareProcess = 0x20;
    private const int ErrorServiceDoesNotExist = 1060;
    private const int ErrorServiceAlreadyRunning = 1056;
    private const int ErrorServiceCannotAcceptControl = 1061;
    private const int ErrorServiceNotActive = 1062;
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Pending states count as Running but not actually running. The image path and account come
    /// from the service key, unexpanded, and a DeleteFlag there marks a pending delete.
    /// </summary>
    public MachineServiceSnapshot Query(string serviceName)
    {
        ServiceStatusProcess status;
        try
        {
            using var service = WindowsServiceHandle.Open(serviceName, WindowsServiceHandle.ServiceQueryStatus);
            // Info level 0 returns SERVICE_STATUS_PROCESS, the only status form that carries the
            // process ID.
            if (!QueryServiceStatusEx(service, 0, out status, (uint)Marshal.SizeOf<ServiceStatusProcess>(), out _))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Unable to query service '{serviceName}'.");
            }
        }
        catch (Win32Exception error) when (error.NativeErrorCode == ErrorServiceDoesNotExist)
        {
            return MachineServiceSnapshot.Missing;
        }

        // The key can be absent even though the query succeeded. In that case image path and
        // account are null and no pending delete is reported.
        using var key = Registry.LocalMachine.OpenSubKey(ServicesPath + serviceName, writable: false);
        // Every state except stopped, including pending and paused states, maps to Running. Only
        // state 4 sets the final flag.
        var stopped = status.CurrentState == StateStopped;
        return new(
            stopped ? ServiceLifecycleState.Stopped : ServiceLifecycleState.Running,
            stopped || status.ProcessId == 0 ? null : (int)status.ProcessId,
            (status.ServiceType & Win32OwnProcess) != 0 && (status.ServiceType & Win32ShareProcess) == 0,
            key?.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string,
            key?.GetValue("ObjectName") as string,
            key?.GetValue("DeleteFlag") is int deleteFlag && deleteFlag != 0,
            status.CurrentState == StateRunning);
    }

    public bool HasSafeSecurityBoundary(string serviceName)
        => MachineServiceSecurityPolicy.IsSafeServiceDescriptor(WindowsServiceSecurityDescriptorRuntime.Query(serviceName));

    /// <summary>
    /// The process is opened first and the service queried again afterwards, so the lease is
    /// returned only when the service still reports the same process.
    /// </summary>
    public IServiceProcessLease? TryHoldServiceProcess(string serviceName, MachineServiceSnapshot expectedSnapshot)
    {
        // Without a process ID, or a process that can still be opened, there is nothing to hold.
        if (expectedSnapshot.ProcessId is not int processId || WindowsServiceProcessLease.TryOpen(processId) is not { } lease)
        {
            return null;
        }

        // The query after the open catches the case where the service's process exited and its ID
        // went to another process before the handle was taken.
        if (Query(serviceName).ProcessId == processId)
        {
            return lease;
        }

        // A mismatched lease is closed here so its handle does not outlive the call.
        lease.Dispose();
        return null;
    }

    /// <summary>
    /// Sends the stop control and waits up to the timeout; the caller decides from a fresh query
    /// whether the service stopped.
    /// </summary>
    public void RequestStop(string serviceName, int timeoutMilliseconds)
    {
        using (var service = WindowsServiceHandle.Open(serviceName, ServiceStop))
        {
            // Not active (1062) and cannot accept control (1061) do not throw. The wait below and
            // the caller's later query decide the outcome.
            if (!ControlService(service, ControlStop, out _)
                && Marshal.GetLastWin32Error() is not (ErrorServiceNotActive or ErrorServiceCannotAcceptControl) and var error)
            {
                throw new Win32Exception(error, $"Unable to stop service '{serviceName}'.");
            }
        }

        // WaitFor returns quietly on timeout.
        WaitFor(serviceName, snapshot => snapshot.State != ServiceLifecycleState.Running, timeoutMilliseconds);
    }

    public void KillHeldServiceProcess(string serviceName, IServiceProcessLease processLease, int timeoutMilliseconds)
    {
        // Only a lease issued by this runtime holds the process handle the kill needs.
        if (processLease is not WindowsServiceProcessLease lease)
        {
            throw new ArgumentException("The lease was not issued by this runtime.", nameof(processLease));
        }

        lease.Kill(timeoutMilliseconds);
    }

    /// <summary>
    /// Points the service at the desired executable and writes the installer's default
    /// configuration. The service manager applies it synchronously, so the timeout is not needed.
    /// </summary>
    public void Configure(MachineServiceDefinition definition, int timeoutMilliseconds)
    {
        using var service = WindowsServiceHandle.Open(definition.Name, WindowsServiceHandle.ServiceChangeConfig);
        WindowsServiceRollbackConfigurationRuntime.Apply(
            service,
            MachineServiceRollbackConfiguration.CreateInstallerDefault(definition.Name),
            Quote(definition.DesiredExecutablePath));
    }

    /// <summary>Registers a new own-process LocalSystem service with the installer's defaults.</summary>
    public void Create(MachineServiceDefinition definition, int timeoutMilliseconds)
    {
        var defaults = MachineServiceRollbackConfiguration.CreateInstallerDefault(definition.Name);
        using var manager = WindowsServiceHandle.OpenManager(
            WindowsServiceHandle.ManagerConnect | WindowsServiceHandle.ManagerCreateService);
        // Only change-config and query-status access are requested, which is what the Apply below
        // needs.
        using var service = CreateService(
            manager,
            definition.Name,
            defaults.DisplayName,
            WindowsServiceHandle.ServiceChangeConfig | WindowsServiceHandle.ServiceQueryStatus,
            defaults.ServiceType,
            defaults.StartType,
            defaults.ErrorControl,
            Quote(definition.DesiredExecutablePath),
            null,
            0,
            null,
            defaults.StartName,
            null);
        if (service.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Unable to create service '{definition.Name}'.");
        }

        // The image path was already set by CreateService. Apply adds delayed start, failure
        // actions and the non-crash flag, which CreateService has no parameters for.
        WindowsServiceRollbackConfigurationRuntime.Apply(service, defaults, binaryPath: null);
    }

    /// <summary>Starts the service and waits up to the timeout for it to report running.</summary>
    public void Start(string serviceName, int timeoutMilliseconds)
    {
        using (var service = WindowsServiceHandle.Open(serviceName, ServiceStart))
        {
            // Already running (1056) counts as started, but the wait still runs until the service
            // reports state 4.
            if (!StartService(service, 0, 0) && Marshal.GetLastWin32Error() is not ErrorServiceAlreadyRunning and var error)
            {
                throw new Win32Exception(error, $"Unable to start service '{serviceName}'.");
            }
        }

        WaitFor(serviceName, snapshot => snapshot.IsActuallyRunning, timeoutMilliseconds);
    }

    public void Delay(TimeSpan delay) => Thread.Sleep(delay);

    public long GetTimestamp() => Stopwatch.GetTimestamp();

    public TimeSpan ElapsedSince(long startedAtTimestamp) => Stopwatch.GetElapsedTime(startedAtTimestamp);

    private static string Quote(string executablePath) => "\"" + executablePath + "\"";

    private void WaitFor(string serviceName, Func<MachineServiceSnapshot, bool> reached, int timeoutMilliseconds)
    {
        var started = GetTimestamp();
        // The condition is tested before the clock, so the service is queried at least once even
        // with a zero timeout. The wait can overrun by up to one 250 ms poll plus a query.
        while (!reached(Query(serviceName)) && ElapsedSince(started).TotalMilliseconds < timeoutMilliseconds)
        {
            Delay(PollInterval);
        }
    }

    /// <summary>
    /// Field order and width match SERVICE_STATUS_PROCESS. The size passed to the query comes from
    /// this layout: nine uints, 36 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(
        WindowsServiceHandle service,
        uint infoLevel,
        out ServiceStatusProcess buffer,
        uint bufferSize,
        out uint bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(WindowsServiceHandle service, uint control, out ServiceStatusProcess status);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "StartServiceW", SetLastError = true)]
    private static extern bool StartService(WindowsServiceHandle service, uint argumentCount, nint arguments);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateServiceW", SetLastError = true)]
    private static extern WindowsServiceHandle CreateService(
        WindowsServiceHandle manager,
        string serviceName,
        string displayName,
        uint desiredAccess,
        uint serviceType,
        uint startType,
        uint errorControl,
        string binaryPathName,
        string? loadOrderGroup,
        nint tagId,
        string? dependencies,
        string? serviceStartName,
        string? password);
}
