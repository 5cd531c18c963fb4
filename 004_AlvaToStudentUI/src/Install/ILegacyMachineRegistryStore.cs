/*
 * Takes snapshots of the named legacy registry targets and deletes their leaf keys.
 */
namespace AlvaTo.Student.UI.Install;

internal interface ILegacyMachineRegistryStore
{
    LegacyRegistryTargetSnapshot Read(LegacyRegistryTarget target);
    void DeleteLeaf(LegacyRegistryTarget target);
}
