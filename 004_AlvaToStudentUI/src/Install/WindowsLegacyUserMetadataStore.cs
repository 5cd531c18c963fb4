using Microsoft.Win32;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// The current user's legacy metadata: shortcuts named after the legacy app on the desktop and in
/// its Start-menu folder, and Run values in HKCU. Only entries that point exactly at the legacy
/// application are removed.
/// </summary>
internal sealed class WindowsLegacyUserMetadataStore(
    string desktopDirectory,
    string programsDirectory,
    string applicationPath,
    RegistryKey currentUser) : ILegacyMachineUserCleanupStore
{
    private const string ShortcutFileName = "AlvatoStudent.lnk";
    private const string StartMenuFolderName = "AlvatoStudent";
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string _desktopDirectory = desktopDirectory;
    private readonly string _programsDirectory = programsDirectory;
    private readonly string _applicationPath = applicationPath;
    private readonly RegistryKey _currentUser = currentUser;

    public void RemoveShortcutIfExact(LegacyUserShortcutTarget target)
    {
        var path = target switch
        {
            LegacyUserShortcutTarget.Desktop => Path.Combine(_desktopDirectory, ShortcutFileName),
            LegacyUserShortcutTarget.StartMenu => Path.Combine(_programsDirectory, StartMenuFolderName, ShortcutFileName),
            _ => throw new ArgumentOutOfRangeException(nameof(target)),
        };
        if (!File.Exists(path))
        {
            return;
        }

        var shortcut = ReadShortcut(path);
        if (string.Equals(shortcut.Target, _applicationPath, StringComparison.OrdinalIgnoreCase)
            && shortcut.Arguments.Length == 0)
        {
            File.Delete(path);
        }
    }

    /// <summary>A Run value is exact when it is the application path, quoted or not, and nothing else.</summary>
    public void RemoveRunValuesIfExact()
    {
        using var run = _currentUser.OpenSubKey(RunPath, writable: true);
        if (run is null)
        {
            return;
        }

        foreach (var name in run.GetValueNames())
        {
            if (run.GetValueKind(name) == RegistryValueKind.String
                && run.GetValue(name) is string command
                && (string.Equals(command, _applicationPath, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(command, "\"" + _applicationPath + "\"", StringComparison.OrdinalIgnoreCase)))
            {
                run.DeleteValue(name, throwOnMissingValue: false);
            }
        }
    }

    public void RemoveEmptyStartMenuDirectory()
    {
        var directory = Path.Combine(_programsDirectory, StartMenuFolderName);
        if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
        {
            Directory.Delete(directory);
        }
    }

    /// <summary>Reads a .lnk file's target and arguments through the Windows shell's own object.</summary>
    private static LegacyUserShortcutReference ReadShortcut(string path)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
        dynamic shortcut = shell.CreateShortcut(path);
        return new LegacyUserShortcutReference((string?)shortcut.TargetPath ?? string.Empty, (string?)shortcut.Arguments ?? string.Empty);
    }
}
