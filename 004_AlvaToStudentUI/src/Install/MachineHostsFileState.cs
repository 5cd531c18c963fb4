/*
 * Immutable snapshot of a hosts file: whether it existed, raw bytes, SDDL descriptor, optional
 * attributes.
 */
using System.IO;

namespace AlvaTo.Student.UI.Install;

public sealed record MachineHostsFileState(
    bool Existed,
    byte[] Contents,
    string SecurityDescriptorSddl,
    FileAttributes? Attributes = null);
