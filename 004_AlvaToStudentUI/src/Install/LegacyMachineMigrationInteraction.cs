namespace AlvaTo.Student.UI.Install;

/// <summary>
/// The interactive side of the legacy migration, run once per start after the machine install is
/// configured: with no legacy install it only tidies the current user's leftovers; with a
/// recognized one it asks, runs the elevated removal and reports the result.
/// </summary>
internal static class LegacyMachineMigrationInteraction
{
    /// <summary>
    /// Never throws, since the new app starts whatever happens here. Declining or an unrecognized
    /// install changes nothing and is offered again on the next start.
    /// </summary>
    public static void Run(ILegacyMachineMigrationInteraction interaction)
    {
        ArgumentNullException.ThrowIfNull(interaction);
        try
        {
            var probe = interaction.Probe();
            if (probe.State == LegacyMachineProbeState.Absent)
            {
                interaction.RunCurrentUserCleanup();
                return;
            }

            if (probe.State != LegacyMachineProbeState.Supported)
            {
                InstallHookLog.Write("legacy machine install not recognized — removal not offered");
                return;
            }

            if (!interaction.ConfirmRemoval(probe))
            {
                InstallHookLog.Write("legacy machine removal declined — offered again next start");
                return;
            }

            var result = interaction.RunElevated();
            if (result.Succeeded)
            {
                try
                {
                    interaction.RunCurrentUserCleanup();
                }
                catch (Exception error)
                {
                    InstallHookLog.Write("legacy current-user cleanup failed: " + error.GetType().Name);
                }
            }

            interaction.Notify(result);
        }
        catch (Exception error)
        {
            InstallHookLog.Write("legacy machine migration interaction failed — " + error.GetType().Name + ": " + error.Message);
        }
    }
}
