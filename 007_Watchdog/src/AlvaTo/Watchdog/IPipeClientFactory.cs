namespace AlvaTo.Watchdog;

/// <summary>
/// Seam for the watchdog's IPC dependency. This interface lets
/// <see cref="WatchdogLoop"/> depend on the abstract capability and lets
/// unit tests substitute a hand-rolled fake without opening a real pipe.
/// </summary>
public interface IPipeClientFactory
{
    /// <summary>
    /// Creates a fresh, disconnected pipe client. Each call must return a
    /// new instance; <see cref="WatchdogLoop"/> disposes the previous
    /// client before connecting.
    /// </summary>
    /// <returns>An <see cref="AlvaTo.Common.Ipc.IPipeClient"/> that has not yet been connected.</returns>
    AlvaTo.Common.Ipc.IPipeClient Create();
}
