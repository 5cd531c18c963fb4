/*
 * Holds two optional disposable leases together as one immutable value.
 */
namespace AlvaTo.Student.UI;

internal readonly record struct MachineRollbackLeases(
    IDisposable? MachineChange,
    IDisposable? VelopackUpdate)
{
}
