/*
 * Removes per-user legacy shortcuts, Run values and an empty Start menu directory, only when they
 * match exactly.
 */
namespace AlvaTo.Student.UI.Install;

internal interface ILegacyMachineUserCleanupStore
{
    void RemoveShortcutIfExact(LegacyUserShortcutTarget target);
    void RemoveRunValuesIfExact();
    void RemoveEmptyStartMenuDirectory();
}
