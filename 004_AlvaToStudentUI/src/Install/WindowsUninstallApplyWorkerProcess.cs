using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// An uninstall worker placed in its own job object, so the worker and every process it starts
/// can be waited for and terminated as one tree.
/// </summary>
internal sealed class WindowsUninstallApplyWorkerProcess : IUninstallApplyWorkerProcess
{
    private const int JobObjectBasicAccountingInformation = 1;
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);
    private readonly Process _process;
    private readonly SafeWaitHandle _job;

    private WindowsUninstallApplyWorkerProcess(Process process, SafeWaitHandle job)
    {
        _process = process;
        _job = job;
    }

    public int ExitCode => _process.ExitCode;

    /// <summary>
    /// Starts the worker and assigns it to a new job. Descendants it starts from then on belong to
    /// the same job; when the assignment fails the worker is killed and the start fails.
    /// </summary>
    public static WindowsUninstallApplyWorkerProcess Start(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        // An unnamed job with default security.
        var job = CreateJobObject(0, null);
        if (job.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to create the uninstall worker job.");
        }

        Process? process = null;
        try
        {
            // The worker runs before it is assigned, so anything it starts before assignment is
            // outside the job.
            process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Machine uninstall worker failed to start.");
            if (!AssignProcessToJobObject(job, process.SafeHandle))
            {
                // The error is read before Kill, which can overwrite the last error.
                var error = Marshal.GetLastWin32Error();
                // The job cannot end the worker yet, so its tree is killed directly.
                process.Kill(entireProcessTree: true);
                throw new Win32Exception(error, "Unable to place the uninstall worker in its job.");
            }

            return new WindowsUninstallApplyWorkerProcess(process, job);
        }
        catch
        {
            process?.Dispose();
            job.Dispose();
            throw;
        }
    }

    /// <summary>True once the worker has exited and the job has no active process left.</summary>
    public bool WaitForProcessTreeExit(TimeSpan timeout)
    {
        // One stopwatch spans both waits. With a 10 s timeout and the worker exiting at 7 s,
        // descendants get about 3 s.
        var stopwatch = Stopwatch.StartNew();
        if (!_process.WaitForExit(timeout))
        {
            return false;
        }

        // The worker's exit does not mean its descendants are gone, so the job is polled every 100
        // ms.
        while (ActiveProcesses() > 0)
        {
            if (stopwatch.Elapsed >= timeout)
            {
                return false;
            }

            Thread.Sleep(PollInterval);
        }

        return true;
    }

    public void TerminateProcessTree()
    {
        // Every process in the job ends with exit code 1.
        if (!TerminateJobObject(_job, 1))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to terminate the uninstall worker job.");
        }
    }

    public void Dispose()
    {
        _process.Dispose();
        _job.Dispose();
    }

    private uint ActiveProcesses()
    {
        // Class 1 is basic accounting, whose layout JobAccounting mirrors.
        if (!QueryInformationJobObject(
                _job,
                JobObjectBasicAccountingInformation,
                out var information,
                (uint)Marshal.SizeOf<JobAccounting>(),
                out _))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to query the uninstall worker job.");
        }

        return information.ActiveProcesses;
    }

    /// <summary>
    /// Field order and sizes must match the native accounting structure. Only ActiveProcesses is
    /// read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct JobAccounting
    {
        public long TotalUserTime;
        public long TotalKernelTime;
        public long ThisPeriodTotalUserTime;
        public long ThisPeriodTotalKernelTime;
        public uint TotalPageFaultCount;
        public uint TotalProcesses;
        public uint ActiveProcesses;
        public uint TotalTerminatedProcesses;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateJobObjectW", SetLastError = true)]
    private static extern SafeWaitHandle CreateJobObject(nint attributes, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeWaitHandle job, SafeProcessHandle process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateJobObject(SafeWaitHandle job, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool QueryInformationJobObject(
        SafeWaitHandle job,
        int informationClass,
        out JobAccounting information,
        uint length,
        out uint returnLength);
}
