using System.ComponentModel;
using System.Security;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Whether this install's machine part is in place: both services registered as LocalSystem
/// own-process services pointing at this install's executables, optionally with a safe service ACL.
/// </summary>
internal static class MachineInstallationState
{
    /// <summary>
    /// The executables that run with machine rights or start them; their folders must be safe
    /// before any service points at them.
    /// </summary>
    public static string[] GetProtectedFiles(string installDirectory)
        =>
        [
            .. InstallerHooks.CreateServiceDefinitionsInStopOrder(installDirectory)
                .Select(definition => definition.DesiredExecutablePath),
            Path.GetFullPath(Path.Combine(installDirectory, "AlvaTo.Student.UI.exe")),
            Path.GetFullPath(Path.Combine(installDirectory, "Worker", "AlvaTo.ScreenShare.Worker.exe")),
        ];

    /// <summary>
    /// Runs unelevated on every start, so it reads only what users may read. A service that cannot
    /// be read counts as not configured rather than failing the start.
    /// </summary>
    public static bool IsConfigured(string installDirectory, bool requireServiceAcl)
    {
        var services = new WindowsMachineServiceRuntime();
        try
        {
            foreach (var definition in InstallerHooks.CreateServiceDefinitionsInStopOrder(installDirectory))
            {
                var snapshot = services.Query(definition.Name);
                if (snapshot.State == ServiceLifecycleState.Missing
                    || snapshot.IsMarkedForDelete
                    || !snapshot.IsOwnProcess
                    || !ServiceRegistrationPolicy.IsExpected(snapshot.BinaryPath, definition.DesiredExecutablePath, snapshot.StartName)
                    || (requireServiceAcl && !services.HasSafeSecurityBoundary(definition.Name)))
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception error) when (error is Win32Exception or UnauthorizedAccessException or SecurityException or IOException)
        {
            InstallHookLog.Write("machine install state unreadable — " + error.GetType().Name + ": " + error.Message);
            return false;
        }
    }
}
