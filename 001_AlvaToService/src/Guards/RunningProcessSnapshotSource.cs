using System.Diagnostics;

namespace AlvaTo.Service.Guards;

/// <summary>
/// <see cref="IRunningProcessSnapshotSource"/> over <see cref="Process.GetProcesses()"/>. A process
/// that exits while it is read is left out; an image path the service may not read stays null.
/// </summary>
public sealed class RunningProcessSnapshotSource : IRunningProcessSnapshotSource
{
    /// <inheritdoc />
    public IReadOnlyList<ProcessStartObservation> Capture()
    {
        var now = DateTimeOffset.UtcNow;
        var observations = new List<ProcessStartObservation>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (TryObserve(process, now) is { } observation)
                    observations.Add(observation);
            }
        }
        return observations;
    }

    /// <summary>
    /// Reads one process into an observation, or returns null when it has already exited. The
    /// parent id is not available from <see cref="Process"/> and stays null.
    /// </summary>
    internal static ProcessStartObservation? TryObserve(Process process, DateTimeOffset timestamp)
    {
        string name;
        try
        {
            name = process.ProcessName;
        }
        catch (InvalidOperationException)
        {
            // The process exited between enumeration and this read.
            return null;
        }

        string? imagePath = null;
        try
        {
            imagePath = process.MainModule?.FileName;
        }
        catch (Exception)
        {
            // Access denied (other users, protected processes) or exited: the name alone decides.
        }

        return new ProcessStartObservation(process.Id, name, imagePath, null, timestamp);
    }
}
