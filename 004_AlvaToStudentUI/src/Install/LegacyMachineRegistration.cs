namespace AlvaTo.Student.UI.Install;

/// <summary>
/// The legacy uninstall entry as registered: key name and its literal REG_SZ values.
/// InstallLocation is optional in the historical metadata.
/// </summary>
internal sealed record LegacyMachineRegistration(
    string KeyName,
    string DisplayName,
    string DisplayVersion,
    string Publisher,
    string UninstallString,
    string DisplayIcon,
    string? InstallLocation);
