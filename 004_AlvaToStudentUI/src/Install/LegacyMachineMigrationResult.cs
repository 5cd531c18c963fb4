namespace AlvaTo.Student.UI.Install;

/// <summary>
/// The outcome of one legacy removal attempt with a short detail for the log.
/// </summary>
internal sealed record LegacyMachineMigrationResult(LegacyMachineMigrationOutcome Outcome, string Detail)
{
    /// <summary>Removed and AlreadyAbsent both confirm that nothing of the legacy install remains.</summary>
    public bool Succeeded => Outcome is LegacyMachineMigrationOutcome.Removed or LegacyMachineMigrationOutcome.AlreadyAbsent;
}
