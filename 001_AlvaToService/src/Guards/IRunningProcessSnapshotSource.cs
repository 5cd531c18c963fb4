using System.Collections.Generic;

namespace AlvaTo.Service.Guards;

/// <summary>
/// Enumerates already-running processes.
/// </summary>
public interface IRunningProcessSnapshotSource
{
    /// <summary>
    /// Returns one <see cref="ProcessStartObservation"/> per running process.
    /// </summary>
    IReadOnlyList<ProcessStartObservation> Capture();
}
