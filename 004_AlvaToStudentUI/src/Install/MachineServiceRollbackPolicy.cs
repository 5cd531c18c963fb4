/*
 * Captures the state of a fixed set of machine services, machine environment variables and a
 * Velopack install state into a versioned rollback record. Later, it rebuilds from that record a
 * plan of which services to restore and which were absent. Capture queries each service's snapshot
 * and configuration, refuses states it cannot reproduce, and stamps the current schema version.
 * BuildRestorePlan checks the schema, the service set and the environment-variable set against the
 * current installer, then checks every configuration and orders configuration restores in reverse
 * of the stop order. The configuration and environment validators are shared, so the same rules
 * apply when the record is written and when it is read back. A second class checks SDDL security
 * descriptors: the owner, and each access-allowed ACE whose mask shares a bit with a given mask,
 * must name a SID from a fixed set.
 */
using System.IO;
using System.Security.AccessControl;

namespace AlvaTo.Student.UI.Install;

public static class MachineServiceRollbackPolicy
{
    /// <summary>
    /// Capture stamps this value on every record, and BuildRestorePlan rejects any other value, so
    /// changing it makes journals written under the old value unreadable.
    /// </summary>
    public const int CurrentSchemaVersion = 4;
    /// <summary>
    /// Upper bound on the byte length of an environment value's data and of a service's raw
    /// failure-actions registry value.
    /// </summary>
    private const int MaximumEnvironmentValueBytes = 32_768;

    /// <summary>
    /// Overload for callers with no configuration query: each existing service is journaled with
    /// MachineServiceRollbackConfiguration.CreateInstallerDefault for its name instead of its live
    /// configuration.
    /// </summary>
    public static MachineServiceRollbackState Capture(
        IReadOnlyList<MachineServiceDefinition> definitionsInStopOrder,
        Func<MachineServiceDefinition, MachineServiceSnapshot> query,
        IReadOnlyList<MachineEnvironmentVariableState> environmentVariables,
        MachineVelopackInstallRollbackState? velopackInstallState = null)
        => Capture(
            definitionsInStopOrder,
            query,
            definition => MachineServiceRollbackConfiguration.CreateInstallerDefault(definition.Name),
            environmentVariables,
            velopackInstallState);

    /// <summary>
    /// Builds one entry per definition in the given stop order and throws on the first service
    /// whose state cannot be journaled, so a partial record is never returned.
    /// </summary>
    public static MachineServiceRollbackState Capture(
        IReadOnlyList<MachineServiceDefinition> definitionsInStopOrder,
        Func<MachineServiceDefinition, MachineServiceSnapshot> query,
        Func<MachineServiceDefinition, MachineServiceRollbackConfiguration> queryConfiguration,
        IReadOnlyList<MachineEnvironmentVariableState> environmentVariables,
        MachineVelopackInstallRollbackState? velopackInstallState = null)
    {
        ArgumentNullException.ThrowIfNull(definitionsInStopOrder);
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(queryConfiguration);
        ArgumentNullException.ThrowIfNull(environmentVariables);
        // Duplicate names, compared case-insensitively, throw ArgumentException before any service
        // is queried.
        EnsureUniqueDefinitions(definitionsInStopOrder);
        // This null check must come before the next call, whose name projection would otherwise
        // dereference a null element.
        if (environmentVariables.Any(variable => variable == null))
        {
            throw new InvalidDataException("Rollback journal environment variable set does not match this installer.");
        }

        // The list's own names are passed as the expected names, so this only checks shape: the
        // names must be distinct, bounded registry names, and each captured value must be well
        // formed.
        ValidateEnvironmentVariables(
            environmentVariables,
            environmentVariables.Select(variable => variable.Name).ToArray());
        // A null Velopack state is journaled as Preserved, because BuildRestorePlan rejects a
        // record without one.
        velopackInstallState ??= MachineVelopackInstallRollbackState.Preserved;
        ValidateVelopackInstallState(velopackInstallState);
        var entries = new List<MachineServiceRollbackEntry>(definitionsInStopOrder.Count);
        foreach (var definition in definitionsInStopOrder)
        {
            var snapshot = query(definition);
            // A service that is missing and not marked for deletion is journaled as absent, with
            // no path, no running flag and no configuration, which is exactly the shape
            // BuildRestorePlan accepts for absent entries. A missing service that is marked for
            // deletion falls through to the checks below.
            if (snapshot.State == ServiceLifecycleState.Missing &&
                !snapshot.IsMarkedForDelete)
            {
                entries.Add(new MachineServiceRollbackEntry(
                    definition.Name,
                    false,
                    null,
                    false,
                    null));
                continue;
            }

            // A snapshot that reports Running while IsActuallyRunning is false cannot be
            // journaled, so capture stops rather than recording either value.
            if (snapshot.State == ServiceLifecycleState.Running && !snapshot.IsActuallyRunning)
            {
                throw new InvalidOperationException(
                    $"Service '{definition.Name}' running state is not stable for MSI rollback capture.");
            }

            // Any existing service that MachineServiceRegistrationPolicy.IsTrustedExisting rejects
            // for this definition stops the capture.
            if (!MachineServiceRegistrationPolicy.IsTrustedExisting(definition, snapshot))
            {
                throw new InvalidOperationException(
                    $"Service '{definition.Name}' is not trusted for MSI rollback capture.");
            }

            var configuration = queryConfiguration(definition);
            // When the configuration query supplies no registry state, one is inferred from the
            // configuration itself, because ValidateConfiguration rejects a null registry state.
            if (configuration.RegistryState == null)
            {
                configuration = configuration with
                {
                    RegistryState = CreateInferredRegistryState(configuration)
                };
            }

            ValidateConfiguration(definition.Name, configuration);
            // Start type 4 is the disabled start type named in the message; a service that is
            // running while disabled could not be put back into both states.
            if (snapshot.IsActuallyRunning && configuration.StartType == 4)
            {
                throw new InvalidOperationException(
                    $"Service '{definition.Name}' is running with disabled start type and cannot be restored safely.");
            }

            // The running flag needs both the Running state and the live flag. For example, a
            // state other than Running with IsActuallyRunning true is journaled as not running.
            entries.Add(new MachineServiceRollbackEntry(
                definition.Name,
                true,
                snapshot.BinaryPath,
                snapshot.State == ServiceLifecycleState.Running && snapshot.IsActuallyRunning,
                configuration));
        }

        return new MachineServiceRollbackState(
            CurrentSchemaVersion,
            entries,
            environmentVariables,
            velopackInstallState);
    }

    /// <summary>
    /// Turns a journaled state into a restore plan for the current installer. Every mismatch or
    /// malformed field throws InvalidDataException, except duplicate current definitions, which
    /// throw ArgumentException.
    /// </summary>
    public static MachineServiceRollbackPlan BuildRestorePlan(
        MachineServiceRollbackState state,
        IReadOnlyList<MachineServiceDefinition> currentDefinitionsInStopOrder,
        IReadOnlyList<string> expectedEnvironmentNames)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(currentDefinitionsInStopOrder);
        ArgumentNullException.ThrowIfNull(expectedEnvironmentNames);
        EnsureUniqueDefinitions(currentDefinitionsInStopOrder);
        if (state.SchemaVersion != CurrentSchemaVersion)
        {
            throw new InvalidDataException(
                $"Unsupported machine service rollback schema: {state.SchemaVersion}.");
        }

        if (state.Services == null)
        {
            throw new InvalidDataException("Rollback journal services are missing.");
        }

        // Here the expected names come from the installer, so the journal must hold exactly these
        // names, in any order and compared case-insensitively.
        ValidateEnvironmentVariables(state.EnvironmentVariables, expectedEnvironmentNames);
        if (state.VelopackInstallState == null)
        {
            throw new InvalidDataException("Rollback journal Velopack install state is missing.");
        }

        ValidateVelopackInstallState(state.VelopackInstallState);

        Dictionary<string, MachineServiceRollbackEntry> entries;
        try
        {
            // ToDictionary throws an ArgumentException (or a subclass) for a duplicate or null
            // name, and that is rethrown as a data error.
            entries = state.Services.ToDictionary(
                entry => entry.Name,
                StringComparer.OrdinalIgnoreCase);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException(
                "Rollback journal contains an invalid or duplicate service name.",
                ex);
        }

        // Equal counts plus every current name being present means the two sets are equal. For
        // example, a journal holding {A, B} against an installer holding {A, C} fails on C.
        if (entries.Count != currentDefinitionsInStopOrder.Count ||
            currentDefinitionsInStopOrder.Any(definition => !entries.ContainsKey(definition.Name)))
        {
            throw new InvalidDataException(
                "Rollback journal service set does not match this installer.");
        }

        var restorations = new List<MachineServiceDefinition>();
        var missing = new List<string>();
        var configurationsByName = new Dictionary<string, MachineServiceRollbackConfiguration>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var definition in currentDefinitionsInStopOrder)
        {
            var entry = entries[definition.Name];
            if (!entry.Existed)
            {
                // An absent entry must carry none of the existing-service data, mirroring how
                // Capture writes it.
                if (entry.BinaryPath != null || entry.WasActuallyRunning || entry.Configuration != null)
                {
                    throw new InvalidDataException(
                        $"Service '{definition.Name}' has an invalid missing-state journal entry.");
                }

                missing.Add(definition.Name);
                continue;
            }

            // The journaled binary path must be a single quoted path with nothing after the
            // closing quote. Its unquoted full form becomes the executable of the restored
            // definition.
            if (!TryReadQuotedExecutable(entry.BinaryPath, out var executablePath))
            {
                throw new InvalidDataException(
                    $"Service '{definition.Name}' rollback executable is not trusted.");
            }

            // A stopped snapshot for the LocalSystem account, built from the journaled binary
            // path, lets the same registration check used at capture judge the journaled path
            // instead of live service state.
            var snapshot = new MachineServiceSnapshot(
                ServiceLifecycleState.Stopped,
                null,
                true,
                entry.BinaryPath,
                "LocalSystem",
                false,
                false,
                null);
            if (!MachineServiceRegistrationPolicy.IsTrustedExisting(definition, snapshot))
            {
                throw new InvalidDataException(
                    $"Service '{definition.Name}' rollback executable is not trusted.");
            }

            if (entry.Configuration == null)
            {
                throw new InvalidDataException(
                    $"Service '{definition.Name}' rollback configuration is missing.");
            }

            ValidateConfiguration(definition.Name, entry.Configuration);
            configurationsByName[definition.Name] = entry.Configuration;
            // The restored definition keeps the current definition's legacy and desired-path data,
            // but takes its executable path and running flag from the journal.
            restorations.Add(new MachineServiceDefinition(
                definition.Name,
                executablePath,
                definition.TrustedLegacyRelativePath,
                definition.DesiredExecutablePath,
                definition.TrustedLegacyProfileDirectories,
                entry.WasActuallyRunning));
        }

        // Configuration restores run in the reverse of the stop order. For example, with stop
        // order A, B, C and B absent, the restorations are A, C and the configuration restores are
        // C, A.
        var configurationRestores = restorations
            .AsEnumerable()
            .Reverse()
            .Select(definition => new MachineServiceConfigurationRestore(
                definition.Name,
                configurationsByName[definition.Name]))
            .ToArray();
        return new MachineServiceRollbackPlan(
            restorations,
            missing,
            configurationRestores,
            state.EnvironmentVariables,
            state.VelopackInstallState);
    }

    /// <summary>
    /// The only rule enforced for the Velopack state is that it is not null.
    /// </summary>
    private static void ValidateVelopackInstallState(
        MachineVelopackInstallRollbackState state)
    {
        ArgumentNullException.ThrowIfNull(state);
    }

    /// <summary>
    /// Requires the variables to be exactly the expected names, then checks each variable's name
    /// and any recorded value.
    /// </summary>
    private static void ValidateEnvironmentVariables(
        IReadOnlyList<MachineEnvironmentVariableState> variables,
        IReadOnlyList<string> expectedNames)
    {
        // Equal counts, distinct names on both sides, and every expected name being present
        // together make the two sets equal under case-insensitive comparison.
        if (variables == null ||
            variables.Count != expectedNames.Count ||
            variables.Any(variable => variable == null) ||
            expectedNames.Any(name => !IsBoundedRegistryName(name)) ||
            variables.Select(variable => variable.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != variables.Count ||
            expectedNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != expectedNames.Count ||
            expectedNames.Any(expected => !variables.Any(variable =>
                string.Equals(variable.Name, expected, StringComparison.OrdinalIgnoreCase))))
        {
            throw new InvalidDataException(
                "Rollback journal environment variable set does not match this installer.");
        }

        foreach (var variable in variables)
        {
            if (!IsBoundedRegistryName(variable.Name))
            {
                throw new InvalidDataException("Rollback environment variable name is invalid.");
            }

            // A null Value passes. A non-null value must repeat the variable's name, have a kind
            // of at most 11 and not 6, and carry non-null data of at most
            // MaximumEnvironmentValueBytes.
            if (variable.Value != null &&
                (!string.Equals(variable.Name, variable.Value.Name, StringComparison.OrdinalIgnoreCase) ||
                 !IsBoundedRegistryName(variable.Value.Name) ||
                 variable.Value.Kind > 11 ||
                 variable.Value.Kind == 6 ||
                 variable.Value.Data == null ||
                 variable.Value.Data.Length > MaximumEnvironmentValueBytes))
            {
                throw new InvalidDataException(
                    $"Rollback environment variable '{variable.Name}' is invalid.");
            }
        }
    }

    /// <summary>
    /// Rejects null, blank, longer than 8192 characters, an embedded NUL, or any backslash. For
    /// example, "PATH" passes and "A\B" fails.
    /// </summary>
    private static bool IsBoundedRegistryName(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && value.Length <= 8192
           && value.IndexOf('\0') < 0
           && value.IndexOf('\\') < 0;

    /// <summary>
    /// Applies the restorable-configuration rules to a service; a failure throws
    /// InvalidDataException naming the service.
    /// </summary>
    private static void ValidateConfiguration(
        string serviceName,
        MachineServiceRollbackConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Reboot failure actions are rejected first, with a coded message, so they can be told
        // apart from the generic invalid-configuration error below.
        if (configuration.FailureActions?.Actions?.Any(
                action => action.Type == MachineServiceFailureActionType.Reboot) == true)
        {
            throw new InvalidDataException(
                $"MSI_ROLLBACK_REBOOT_ACTION_UNSUPPORTED: Service '{serviceName}' uses SC_ACTION_REBOOT, which cannot be restored without an explicit SE_SHUTDOWN_NAME privilege transition.");
        }

        var registryState = configuration.RegistryState;
        // Requires service type 16, start type 2 to 4, error control of at most 3, delayed
        // auto-start only with start type 2, and the LocalSystem account. Text must be bounded,
        // with at most 64 dependencies and at most 16 defined failure actions. The registry flags
        // must be 0 or 1 and agree with the configuration's booleans. A null raw failure-actions
        // value is allowed only when the failure actions are entirely empty. A null FailureActions
        // makes the Actions check true, so later members are never dereferenced.
        if (configuration.ServiceType != 16 ||
            configuration.StartType is < 2 or > 4 ||
            configuration.ErrorControl > 3 ||
            (configuration.DelayedAutoStart && configuration.StartType != 2) ||
            !string.Equals(
                configuration.StartName,
                "LocalSystem",
                StringComparison.OrdinalIgnoreCase) ||
            !IsBoundedText(configuration.DisplayName, allowNull: false) ||
            configuration.Dependencies == null ||
            configuration.Dependencies.Count > 64 ||
            configuration.Dependencies.Any(dependency => !IsBoundedText(dependency, allowNull: false)) ||
            configuration.FailureActions?.Actions == null ||
            configuration.FailureActions.Actions.Count > 16 ||
            !IsBoundedText(configuration.FailureActions.RebootMessage, allowNull: true) ||
            !IsBoundedText(configuration.FailureActions.Command, allowNull: true) ||
            configuration.FailureActions.Actions.Any(
                action => !Enum.IsDefined(typeof(MachineServiceFailureActionType), action.Type)) ||
            registryState == null ||
            registryState.DelayedAutoStartValue is < 0 or > 1 ||
            (registryState.DelayedAutoStartValue == 1) != configuration.DelayedAutoStart ||
            (registryState.FailureActionsValue is { Length: > MaximumEnvironmentValueBytes }) ||
            registryState.FailureActionsOnNonCrashFailuresValue is < 0 or > 1 ||
            (registryState.FailureActionsOnNonCrashFailuresValue == 1) !=
                configuration.FailureActionsOnNonCrashFailures ||
            (registryState.FailureActionsValue == null &&
             (configuration.FailureActions.Actions.Count != 0 ||
              configuration.FailureActions.ResetPeriodSeconds != 0 ||
              configuration.FailureActions.RebootMessage != null ||
              configuration.FailureActions.Command != null)))
        {
            throw new InvalidDataException(
                $"Service '{serviceName}' rollback configuration is invalid.");
        }
    }

    /// <summary>
    /// Converts the two booleans to 0 or 1. The raw failure-actions value is null only when the
    /// failure actions are entirely empty, and otherwise an empty array, so the result always
    /// agrees with ValidateConfiguration's registry checks.
    /// </summary>
    private static MachineServiceRollbackRegistryState CreateInferredRegistryState(
        MachineServiceRollbackConfiguration configuration)
        => new(
            configuration.DelayedAutoStart ? 1 : 0,
            configuration.FailureActions.Actions.Count == 0 &&
            configuration.FailureActions.ResetPeriodSeconds == 0 &&
            configuration.FailureActions.RebootMessage == null &&
            configuration.FailureActions.Command == null
                ? null
                : Array.Empty<byte>(),
            configuration.FailureActionsOnNonCrashFailures ? 1 : 0);

    /// <summary>
    /// A null value returns allowNull. Otherwise the value must be non-empty, at most 8192
    /// characters, and free of NUL. Unlike IsBoundedRegistryName, whitespace-only text and
    /// backslashes are accepted.
    /// </summary>
    private static bool IsBoundedText(string? value, bool allowNull)
    {
        if (value == null)
        {
            return allowNull;
        }

        var length = value.Length;
        return length > 0 &&
               length <= 8192 &&
               value.IndexOf('\0') < 0;
    }

    /// <summary>
    /// Names are compared case-insensitively, so "Svc" and "SVC" count as duplicates.
    /// </summary>
    private static void EnsureUniqueDefinitions(IReadOnlyList<MachineServiceDefinition> definitions)
    {
        if (definitions.Select(item => item.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
            definitions.Count)
        {
            throw new ArgumentException("Service names must be unique.", nameof(definitions));
        }
    }

    /// <summary>
    /// For example, a path of C:\App\svc.exe wrapped in quotes and padded with spaces is trimmed,
    /// unquoted and returned as its full path. The same path followed by " --run" fails because the
    /// last character is not a quote. A bare pair of quotes fails the length check, and an inner
    /// quote fails as well.
    /// </summary>
    private static bool TryReadQuotedExecutable(string? binaryPath, out string executablePath)
    {
        executablePath = string.Empty;
        var trimmed = binaryPath?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) ||
            trimmed.Length < 3 ||
            trimmed[0] != '"' ||
            trimmed[^1] != '"')
        {
            return false;
        }

        var quotedPath = trimmed[1..^1];
        if (quotedPath.Contains('"') || string.IsNullOrWhiteSpace(quotedPath))
        {
            return false;
        }

        try
        {
            // Path errors from GetFullPath are turned into a false result instead of escaping to
            // the caller.
            executablePath = Path.GetFullPath(quotedPath);
            return Path.IsPathFullyQualified(executablePath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}

/// <summary>
/// Decides whether a service or registry-key SDDL descriptor limits ownership, and the rights
/// covered by a mask, to the SIDs in TrustedSids.
/// </summary>
internal static class MachineServiceSecurityPolicy
{
    /// <summary>
    /// Compared ordinally, so a SID matches only as the exact string.
    /// </summary>
    private static readonly HashSet<string> TrustedSids = new(
        ["S-1-5-18", "S-1-5-32-544", "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"],
        StringComparer.Ordinal);

    /// <summary>
    /// An allow ACE whose access mask shares any bit with this value must name a SID in
    /// TrustedSids.
    /// </summary>
    private const uint ServiceDangerousMask = 0x500D_0002;

    /// <summary>
    /// Same as the service mask plus bit 0x4, applied to registry keys.
    /// </summary>
    private const uint RegistryDangerousMask = 0x500D_0006;

    public static bool IsSafeServiceDescriptor(string sddl)
        => IsSafeDescriptor(sddl, ServiceDangerousMask);

    /// <summary>
    /// Requires a non-empty key list with distinct relative paths compared case-insensitively, at
    /// least one key whose relative path is empty, and every key's descriptor to pass the registry
    /// mask.
    /// </summary>
    public static bool IsSafeRegistryTree(MachineRegistryTreeState? tree)
        => tree is { Keys.Count: > 0 } &&
           tree.Keys.Select(key => key.RelativePath)
                   .Distinct(StringComparer.OrdinalIgnoreCase)
                   .Count() == tree.Keys.Count &&
           tree.Keys.Any(key => key.RelativePath.Length == 0) &&
           tree.Keys.All(key => IsSafeDescriptor(key.SecurityDescriptorSddl, RegistryDangerousMask));

    /// <summary>
    /// Returns false for blank or unparseable SDDL, an owner outside TrustedSids, or a missing
    /// DACL. After that, only allow ACEs that apply to the object itself and share a bit with the
    /// mask must name a SID in the set.
    /// </summary>
    private static bool IsSafeDescriptor(string sddl, uint dangerousMask)
    {
        if (string.IsNullOrWhiteSpace(sddl))
        {
            return false;
        }

        RawSecurityDescriptor descriptor;
        try
        {
            descriptor = new RawSecurityDescriptor(sddl);
        }
        catch (ArgumentException)
        {
            return false;
        }

        if (descriptor.Owner?.Value is not { } owner ||
            !TrustedSids.Contains(owner) ||
            descriptor.DiscretionaryAcl == null)
        {
            return false;
        }

        foreach (var ace in descriptor.DiscretionaryAcl)
        {
            // Inherit-only ACEs grant nothing on this object, so they are skipped.
            if ((ace.AceFlags & AceFlags.InheritOnly) != 0)
            {
                continue;
            }

            // Deny and other non-allow ACEs cannot grant rights and are skipped.
            if (ace is not QualifiedAce { AceQualifier: AceQualifier.AccessAllowed })
            {
                continue;
            }

            if (ace is not KnownAce knownAce ||
                (knownAce.AccessMask & dangerousMask) == 0)
            {
                continue;
            }

            var sid = knownAce.SecurityIdentifier.Value;
            if (!TrustedSids.Contains(sid))
            {
                return false;
            }
        }

        return true;
    }
}
