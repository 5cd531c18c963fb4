namespace AlvaTo.Student.UI.Install;

/// <summary>
/// What a probe found. Install is set only for Supported; IsRecovery marks an earlier removal that
/// stopped partway and left its receipt behind.
/// </summary>
internal sealed record LegacyMachineProbe(
    LegacyMachineProbeState State,
    LegacyMachineInstall? Install,
    bool IsRecovery);
