/*
 * Groups the steps of a legacy migration: probing, confirming removal, running the elevated step,
 * per-user cleanup and reporting the result.
 */
namespace AlvaTo.Student.UI.Install;

internal interface ILegacyMachineMigrationInteraction
{
    LegacyMachineProbe Probe();
    bool ConfirmRemoval(LegacyMachineProbe probe);
    LegacyMachineMigrationResult RunElevated();
    void RunCurrentUserCleanup();
    void Notify(LegacyMachineMigrationResult result);
}
