namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Removes the current user's traces of the legacy app: its desktop and Start-menu shortcuts, its
/// Run entries and its then-empty Start-menu folder.
/// </summary>
internal static class LegacyMachineUserCleanupOperations
{
    /// <summary>
    /// Every step is tried even after one fails; a failure is logged by exception type only, and
    /// the result is true only when all steps succeeded.
    /// </summary>
    public static bool TryRun(ILegacyMachineUserCleanupStore store, Action<string> log)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(log);
        bool Step(string name, Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception error)
            {
                log($"legacy current-user {name} cleanup failed: {error.GetType().Name}");
                return false;
            }
        }

        var desktop = Step("desktop shortcut", () => store.RemoveShortcutIfExact(LegacyUserShortcutTarget.Desktop));
        var startMenu = Step("start menu shortcut", () => store.RemoveShortcutIfExact(LegacyUserShortcutTarget.StartMenu));
        var run = Step("run entry", store.RemoveRunValuesIfExact);
        var folder = Step("start menu folder", store.RemoveEmptyStartMenuDirectory);
        return desktop && startMenu && run && folder;
    }
}
