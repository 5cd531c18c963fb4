/*
 * Pairs a service-tree restore phase with a captured machine registry key.
 */
namespace AlvaTo.Student.UI.Install;

internal sealed record ServiceTreeRestoreOperation(
    ServiceTreeRestorePhase Phase,
    MachineRegistryKeyState Key);
