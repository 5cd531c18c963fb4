namespace AlvaTo.Student.UI.Install;

/// <summary>
/// What a service rollback does with the Velopack installation. Preserved leaves the installed
/// files to the installer that owns them; the service rollback never touches them.
/// </summary>
public sealed record MachineVelopackInstallRollbackState
{
    /// <summary>The installed Velopack files are left as they are.</summary>
    public static MachineVelopackInstallRollbackState Preserved { get; } = new();
}
