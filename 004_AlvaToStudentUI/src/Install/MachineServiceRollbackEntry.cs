namespace AlvaTo.Student.UI.Install;

/// <summary>
/// One journaled service. A service that did not exist carries no binary path, running flag or
/// configuration; one that existed carries all of them.
/// </summary>
public sealed record MachineServiceRollbackEntry(
    string Name,
    bool Existed,
    string? BinaryPath,
    bool WasActuallyRunning,
    MachineServiceRollbackConfiguration? Configuration);
