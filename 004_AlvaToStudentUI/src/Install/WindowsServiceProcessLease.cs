using System.ComponentModel;
using System.Diagnostics;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Holds an open handle to a service's process, so the process ID cannot be reused by another
/// process while the lease lives and a later kill reaches only the process identified earlier.
/// </summary>
internal sealed class WindowsServiceProcessLease : IServiceProcessLease
{
    private readonly Process _process;

    private WindowsServiceProcessLease(Process process)
    {
        _process = process;
    }

    public int ProcessId => _process.Id;

    /// <summary>Returns null when the process is already gone or cannot be opened.</summary>
    public static WindowsServiceProcessLease? TryOpen(int processId)
    {
        Process? process = null;
        try
        {
            process = Process.GetProcessById(processId);
            // Reading the handle opens it now, which pins the process identity.
            _ = process.SafeHandle;
            return new WindowsServiceProcessLease(process);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception)
        {
            process?.Dispose();
            return null;
        }
    }

    /// <summary>Kills the held process and its descendants and waits up to the timeout for it to exit.</summary>
    public void Kill(int timeoutMilliseconds)
    {
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
        }

        _process.WaitForExit(timeoutMilliseconds);
    }

    public void Dispose() => _process.Dispose();
}
