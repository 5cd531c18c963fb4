namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Recognizes exactly one legacy machine install: the 1.1.0.0 student app in its fixed folder under
/// Program Files (x86). Anything else is not offered for removal.
/// </summary>
internal static class LegacyMachineMigrationPolicy
{
    private const string KeyName = "AlvatoStudent";
    private const string DisplayName = "AlvatoStudent 1.1.0.0";
    private const string Version = "1.1.0.0";
    private const string Publisher = "Example Vendor Inc.";
    private const string ApplicationFileName = "AlvaTo4Student_React.exe";
    private const string UninstallerFileName = "uninstall.exe";

    /// <summary>
    /// The fixed layout: the folder named after the uninstall key, holding the application and the
    /// NSIS uninstaller.
    /// </summary>
    public static LegacyMachineInstall GetFixedLayout(string programFilesX86)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programFilesX86);
        var directory = Path.Combine(programFilesX86, KeyName);
        return new(
            directory,
            Path.Combine(directory, ApplicationFileName),
            Path.Combine(directory, UninstallerFileName),
            Version);
    }

    /// <summary>
    /// Returns the fixed layout only when every identity field matches and the registered paths
    /// point into it (paths ignore case; a quoted uninstall string counts as its path). Otherwise
    /// null.
    /// </summary>
    public static LegacyMachineInstall? TryRecognize(LegacyMachineRegistration registration, string programFilesX86)
    {
        ArgumentNullException.ThrowIfNull(registration);
        var layout = GetFixedLayout(programFilesX86);
        var recognized = string.Equals(registration.KeyName, KeyName, StringComparison.Ordinal)
            && string.Equals(registration.DisplayName, DisplayName, StringComparison.Ordinal)
            && string.Equals(registration.DisplayVersion, Version, StringComparison.Ordinal)
            && string.Equals(registration.Publisher, Publisher, StringComparison.Ordinal)
            && SamePath(registration.UninstallString.Trim().Trim('"'), layout.UninstallerPath)
            && SamePath(registration.DisplayIcon, layout.ApplicationPath)
            && (registration.InstallLocation is null
                || SamePath(registration.InstallLocation.TrimEnd('\\'), layout.InstallDirectory));
        return recognized ? layout : null;
    }

    private static bool SamePath(string left, string right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
