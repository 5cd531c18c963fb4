/*
 * Gives the machine-level operations for removing a legacy installation: an administrator check, a
 * lease on a ready installation, and a probe. It also covers validation that knows about recovery,
 * then begin-or-resume, stopping owned processes, removing artifacts, a completion check and
 * completion.
 */
namespace AlvaTo.Student.UI.Install;

internal interface ILegacyMachineMigrationRuntime
{
    bool IsAdministrator { get; }
    IDisposable AcquireReadyInstallationLease();
    LegacyMachineProbe Probe();
    void ValidateForRemoval(LegacyMachineInstall install, bool isRecovery);
    void BeginOrResume(LegacyMachineInstall install);
    void StopOwnedProcesses(LegacyMachineInstall install);
    void RemoveKnownArtifacts(LegacyMachineInstall install);
    bool IsRemovalComplete(LegacyMachineInstall install);
    void Complete(LegacyMachineInstall install);
}
