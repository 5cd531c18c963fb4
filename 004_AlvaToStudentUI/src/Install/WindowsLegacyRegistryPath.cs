using Microsoft.Win32;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Opens one of the fixed legacy registry paths below a base key or an already opened parent.
/// </summary>
internal static class WindowsLegacyRegistryPath
{
    /// <summary>Null when the key does not exist.</summary>
    public static RegistryKey? Open(RegistryKey root, string path, bool writable)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return root.OpenSubKey(path, writable);
    }
}
