namespace AlvaTo.Student.UI.Install;

/// <summary>
/// The legacy machine-wide student app: its folder, application, uninstaller and version.
/// </summary>
internal sealed record LegacyMachineInstall(
    string InstallDirectory,
    string ApplicationPath,
    string UninstallerPath,
    string Version);
