namespace AlvaTo.Common.Ipc;

/// <summary>
/// Wire constants for <c>desktop.guard.sync</c>.
/// </summary>
public static class DesktopGuardProtocol
{
    /// <summary>
    /// Dotted lowercase name, matching the other method strings.
    /// </summary>
    public const string SyncMethod = "desktop.guard.sync";
}
