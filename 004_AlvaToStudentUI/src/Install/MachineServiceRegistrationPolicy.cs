namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Decides whether an existing service registration belongs to this installer before it is
/// stopped, reconfigured, journaled or removed.
/// </summary>
public static class MachineServiceRegistrationPolicy
{
    /// <summary>
    /// The service must be an own-process LocalSystem service whose quoted image path is the
    /// desired executable, the transition executable, or the legacy relative path under one of the
    /// trusted legacy profile folders. The lifecycle state is not looked at, so a service that is
    /// marked for delete is judged by its registration as well.
    /// </summary>
    public static bool IsTrustedExisting(MachineServiceDefinition definition, MachineServiceSnapshot snapshot)
    {
        if (!snapshot.IsOwnProcess)
        {
            return false;
        }

        IEnumerable<string?> trustedExecutables =
        [
            definition.DesiredExecutablePath,
            definition.TrustedTransitionExecutablePath,
            .. (definition.TrustedLegacyProfileDirectories ?? [])
                .Select(directory => Path.Combine(directory, definition.TrustedLegacyRelativePath)),
        ];
        return trustedExecutables.Any(executable => executable is not null
            && ServiceRegistrationPolicy.IsExpected(snapshot.BinaryPath, executable, snapshot.StartName));
    }
}
