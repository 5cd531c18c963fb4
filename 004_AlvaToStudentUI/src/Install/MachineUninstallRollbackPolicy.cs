/*
 * Takes a snapshot of machine state before an uninstall: each service, the named environment
 * variables, the firewall rules under the installer's names, and the hosts file. Caller-supplied
 * delegates read the live values, and the snapshot is stamped with the schema version, the
 * Prepared phase and a fresh transaction id. ValidateAndBuildServicePlan checks a snapshot's shape
 * and limits, throwing InvalidDataException on the first problem, and passes the service entries
 * to MachineServiceRollbackPolicy.BuildRestorePlan. StateMatches compares two snapshots field by
 * field: services and environment variables by position, firewall rules in any order. Capture
 * validates before it returns, so a snapshot that would later fail validation is never handed
 * back.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO;
using System.Security.AccessControl;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Pure fail-closed capture and comparison policy for recovering an interrupted machine uninstall.
/// It validates persisted data but never runs external commands or mutates system state.
/// </summary>
public static partial class MachineUninstallRollbackPolicy
{
    /// <summary>
    /// Capture writes this value and validation rejects any other, so a journal with a different
    /// layout fails rather than being read as this one.
    /// </summary>
    public const int CurrentSchemaVersion = 4;
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes; ValidateHosts rejects longer hosts contents.
    /// </summary>
    public const int MaximumHostsBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Limits the summed data length of every value in one service registry tree, not each value
    /// alone, which has its own 1 MiB limit in ValidateRegistryValue.
    /// </summary>
    private const int MaximumRegistryBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Depth counts path segments: "" is 0, "A" is 1, "A\B" is 2, so a key with 17 segments is
    /// rejected.
    /// </summary>
    private const int MaximumRegistryTreeDepth = 16;
    /// <summary>
    /// Applies to each backslash-separated segment in IsSafeRelativeRegistryPath, not to the whole
    /// path.
    /// </summary>
    private const int MaximumRegistryKeyNameLength = 255;
    /// <summary>
    /// Shared 8192-character limit for names, descriptions and whole relative registry paths.
    /// </summary>
    private const int MaximumTextLength = 8 * 1024;

    /// <summary>
    /// The delegates run in a fixed order: services in definition order, then environment variables
    /// in the given order, then firewall once with the full name set, then hosts once. Results keep
    /// the input order, which matters because StateMatches compares services and environment
    /// variables by position. Any exception from a delegate propagates and no state is returned.
    /// </summary>
    public static MachineUninstallRollbackState Capture(
        IReadOnlyList<MachineServiceDefinition> definitionsInStopOrder,
        IReadOnlyList<string> environmentNames,
        IReadOnlyCollection<string> firewallRuleNames,
        Func<MachineServiceDefinition, MachineUninstallServiceState> captureService,
        Func<string, MachineEnvironmentVariableState> captureEnvironment,
        Func<IReadOnlyCollection<string>, IReadOnlyList<MachineFirewallRuleState>> captureFirewall,
        Func<MachineHostsFileState> captureHosts)
    {
        ArgumentNullException.ThrowIfNull(definitionsInStopOrder);
        ArgumentNullException.ThrowIfNull(environmentNames);
        ArgumentNullException.ThrowIfNull(firewallRuleNames);
        ArgumentNullException.ThrowIfNull(captureService);
        ArgumentNullException.ThrowIfNull(captureEnvironment);
        ArgumentNullException.ThrowIfNull(captureFirewall);
        ArgumentNullException.ThrowIfNull(captureHosts);

        var state = new MachineUninstallRollbackState(
            CurrentSchemaVersion,
            definitionsInStopOrder.Select(captureService).ToArray(),
            environmentNames.Select(captureEnvironment).ToArray(),
            captureFirewall(firewallRuleNames),
            captureHosts(),
            MachineUninstallRollbackPhase.Prepared,
            Guid.NewGuid());
        // The returned plan is discarded; the call is made only for its exceptions.
        ValidateAndBuildServicePlan(state, definitionsInStopOrder, environmentNames, firewallRuleNames);
        return state;
    }

    /// <summary>
    /// Checks run in this order: header fields, then each service, then the restore plan, then
    /// environment, firewall and hosts. The first failure throws, so later sections are not
    /// examined. Only the service plan is returned; the other sections are only checked.
    /// </summary>
    public static MachineServiceRollbackPlan ValidateAndBuildServicePlan(
        MachineUninstallRollbackState state,
        IReadOnlyList<MachineServiceDefinition> definitionsInStopOrder,
        IReadOnlyList<string> environmentNames,
        IReadOnlyCollection<string> firewallRuleNames)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(definitionsInStopOrder);
        ArgumentNullException.ThrowIfNull(environmentNames);
        ArgumentNullException.ThrowIfNull(firewallRuleNames);

        if (state.SchemaVersion != CurrentSchemaVersion)
        {
            throw new InvalidDataException($"Unsupported machine uninstall rollback schema: {state.SchemaVersion}.");
        }
        // Catches numeric phase values read from a journal that match no declared member.
        if (!Enum.IsDefined(state.Phase))
        {
            throw new InvalidDataException($"Unsupported machine uninstall rollback phase: {state.Phase}.");
        }
        if (state.TransactionId == Guid.Empty)
        {
            throw new InvalidDataException("Machine uninstall rollback transaction id is missing.");
        }
        // A journal with any section absent is rejected as a whole, even if every other section is
        // sound.
        if (state.Services is null || state.EnvironmentVariables is null ||
            state.FirewallRules is null || state.HostsFile is null)
        {
            throw new InvalidDataException("Machine uninstall rollback journal is incomplete.");
        }

        var serviceStates = new List<MachineServiceRollbackEntry>(state.Services.Count);
        foreach (var service in state.Services)
        {
            if (service?.Service is null)
            {
                throw new InvalidDataException("Uninstall journal contains a null service entry.");
            }
            // An existing service must carry full metadata. The descriptor, registry tree and SCM
            // configuration are checked for shape and limits before MachineServiceSecurityPolicy
            // sees them, so the policy only receives well-formed input.
            if (service.Service.Existed)
            {
                ValidateSecurityDescriptor(service.SecurityDescriptorSddl, "service");
                ValidateRegistryTree(service.Registry);
                ValidateScmConfiguration(service.ScmConfiguration);
                if (!MachineServiceSecurityPolicy.IsSafeServiceDescriptor(service.SecurityDescriptorSddl))
                {
                    throw new InvalidDataException($"Service '{service.Service.Name}' security descriptor cannot be safely restored.");
                }
                if (!MachineServiceSecurityPolicy.IsSafeRegistryTree(service.Registry))
                {
                    throw new InvalidDataException($"Service '{service.Service.Name}' registry security cannot be safely restored.");
                }
            }
            else if (service.SecurityDescriptorSddl is not null || service.Registry is not null ||
                     service.ScmConfiguration is not null)
            {
                throw new InvalidDataException($"Missing service '{service.Service.Name}' has persisted metadata.");
            }

            // Only the inner entry reaches the plan builder; descriptor, registry and SCM data are
            // validated here but not passed on.
            serviceStates.Add(service.Service);
        }

        // The wrapper gets an empty environment list, Preserved for the Velopack slot and an empty
        // name list, so only the service entries and definitions reach BuildRestorePlan.
        // Environment variables are validated separately below.
        var plan = MachineServiceRollbackPolicy.BuildRestorePlan(
            new MachineServiceRollbackState(
                CurrentSchemaVersion,
                serviceStates,
                Array.Empty<MachineEnvironmentVariableState>(),
                MachineVelopackInstallRollbackState.Preserved),
            definitionsInStopOrder,
            Array.Empty<string>());
        // These run after the plan is built, so a bad service section is reported before any
        // environment, firewall or hosts problem.
        ValidateEnvironment(state.EnvironmentVariables, environmentNames);
        ValidateFirewall(state.FirewallRules, firewallRuleNames);
        ValidateHosts(state.HostsFile);
        return plan;
    }

    /// <summary>
    /// Phase and TransactionId are not compared. A journal and a fresh capture of an unchanged
    /// machine therefore match even though their transaction ids differ.
    /// </summary>
    public static bool StateMatches(
        MachineUninstallRollbackState baseline,
        MachineUninstallRollbackState current)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);
        return baseline.SchemaVersion == current.SchemaVersion &&
               SequenceMatches(baseline.Services, current.Services, ServiceMatches) &&
               SequenceMatches(baseline.EnvironmentVariables, current.EnvironmentVariables, EnvironmentMatches) &&
               MultisetMatches(baseline.FirewallRules, current.FirewallRules, FirewallMatches) &&
               HostsMatches(baseline.HostsFile, current.HostsFile);
    }

    /// <summary>
    /// The service descriptor is compared as an exact string, unlike the hosts descriptor, which
    /// goes through an equivalence comparer.
    /// </summary>
    private static bool ServiceMatches(MachineUninstallServiceState baseline, MachineUninstallServiceState current)
    {
        return ServiceEntryMatches(baseline.Service, current.Service) &&
               string.Equals(baseline.SecurityDescriptorSddl, current.SecurityDescriptorSddl, StringComparison.Ordinal) &&
               RegistryTreeMatches(baseline.Registry, current.Registry) &&
               ScmConfigurationMatches(baseline.ScmConfiguration, current.ScmConfiguration);
    }

    private static bool ServiceEntryMatches(
        MachineServiceRollbackEntry baseline,
        MachineServiceRollbackEntry current)
    {
        return string.Equals(baseline.Name, current.Name, StringComparison.Ordinal) &&
               baseline.Existed == current.Existed &&
               string.Equals(baseline.BinaryPath, current.BinaryPath, StringComparison.Ordinal) &&
               baseline.WasActuallyRunning == current.WasActuallyRunning &&
               ServiceConfigurationMatches(baseline.Configuration, current.Configuration);
    }

    /// <summary>
    /// When both configurations are null, ReferenceEquals returns true; when only one is null, the
    /// result is false.
    /// </summary>
    private static bool ServiceConfigurationMatches(
        MachineServiceRollbackConfiguration? baseline,
        MachineServiceRollbackConfiguration? current)
    {
        if (ReferenceEquals(baseline, current))
        {
            return true;
        }
        if (baseline is null || current is null)
        {
            return false;
        }

        // Dependencies must match in the same order and casing: ["A","B"] against ["B","A"] is a
        // mismatch.
        return baseline.ServiceType == current.ServiceType &&
               baseline.StartType == current.StartType &&
               baseline.ErrorControl == current.ErrorControl &&
               baseline.DelayedAutoStart == current.DelayedAutoStart &&
               string.Equals(baseline.StartName, current.StartName, StringComparison.Ordinal) &&
               string.Equals(baseline.DisplayName, current.DisplayName, StringComparison.Ordinal) &&
               SequenceMatches(baseline.Dependencies, current.Dependencies, static (left, right) =>
                   string.Equals(left, right, StringComparison.Ordinal)) &&
               FailureActionsMatch(baseline.FailureActions, current.FailureActions) &&
               baseline.FailureActionsOnNonCrashFailures == current.FailureActionsOnNonCrashFailures &&
               ServiceRegistryMatches(baseline.RegistryState, current.RegistryState);
    }

    /// <summary>
    /// Failure actions compare the reset period, reboot message and command, then each action's
    /// type and delay in order.
    /// </summary>
    private static bool FailureActionsMatch(
        MachineServiceFailureActions baseline,
        MachineServiceFailureActions current)
    {
        return baseline.ResetPeriodSeconds == current.ResetPeriodSeconds &&
               string.Equals(baseline.RebootMessage, current.RebootMessage, StringComparison.Ordinal) &&
               string.Equals(baseline.Command, current.Command, StringComparison.Ordinal) &&
               SequenceMatches(baseline.Actions, current.Actions, static (left, right) =>
                   left.Type == right.Type && left.DelayMilliseconds == right.DelayMilliseconds);
    }

    private static bool ServiceRegistryMatches(
        MachineServiceRollbackRegistryState? baseline,
        MachineServiceRollbackRegistryState? current)
    {
        if (ReferenceEquals(baseline, current))
        {
            return true;
        }
        // Failure-action registry data is compared byte for byte through BytesMatch, so both-null
        // counts as equal.
        return baseline is not null && current is not null &&
               baseline.DelayedAutoStartValue == current.DelayedAutoStartValue &&
               BytesMatch(baseline.FailureActionsValue, current.FailureActionsValue) &&
               baseline.FailureActionsOnNonCrashFailuresValue ==
                   current.FailureActionsOnNonCrashFailuresValue;
    }

    /// <summary>
    /// Keys are compared in stored order, so the same keys captured in a different order do not
    /// match.
    /// </summary>
    private static bool RegistryTreeMatches(MachineRegistryTreeState? baseline, MachineRegistryTreeState? current)
    {
        if (ReferenceEquals(baseline, current))
        {
            return true;
        }
        return baseline is not null && current is not null &&
               SequenceMatches(baseline.Keys, current.Keys, RegistryKeyMatches);
    }

    /// <summary>
    /// Paths compare case-sensitively here, although ValidateRegistryTree rejects duplicates
    /// case-insensitively.
    /// </summary>
    private static bool RegistryKeyMatches(MachineRegistryKeyState baseline, MachineRegistryKeyState current)
    {
        return string.Equals(baseline.RelativePath, current.RelativePath, StringComparison.Ordinal) &&
               string.Equals(baseline.SecurityDescriptorSddl, current.SecurityDescriptorSddl, StringComparison.Ordinal) &&
               SequenceMatches(baseline.Values, current.Values, RegistryValueMatches);
    }

    private static bool RegistryValueMatches(
        MachineRegistryValueState baseline,
        MachineRegistryValueState current)
    {
        return string.Equals(baseline.Name, current.Name, StringComparison.Ordinal) &&
               baseline.Kind == current.Kind &&
               BytesMatch(baseline.Data, current.Data);
    }

    /// <summary>
    /// Load-order group and tag id are compared even though validation only accepts a null group
    /// and tag 0.
    /// </summary>
    private static bool ScmConfigurationMatches(
        MachineServiceScmConfigurationState? baseline,
        MachineServiceScmConfigurationState? current)
    {
        if (ReferenceEquals(baseline, current))
        {
            return true;
        }
        return baseline is not null && current is not null &&
               string.Equals(baseline.LoadOrderGroup, current.LoadOrderGroup, StringComparison.Ordinal) &&
               baseline.TagId == current.TagId &&
               string.Equals(baseline.Description, current.Description, StringComparison.Ordinal) &&
               baseline.ServiceSidType == current.ServiceSidType &&
               SequenceMatches(baseline.RequiredPrivileges, current.RequiredPrivileges, static (left, right) =>
                   string.Equals(left, right, StringComparison.Ordinal)) &&
                   baseline.PreshutdownTimeoutMilliseconds == current.PreshutdownTimeoutMilliseconds &&
                   SequenceMatches(baseline.Triggers, current.Triggers, TriggerMatches) &&
                   baseline.PreferredNode == current.PreferredNode &&
                   baseline.LaunchProtected == current.LaunchProtected;
    }

    /// <summary>
    /// Triggers and their data items are compared in order; each data item compares its type and
    /// its raw bytes.
    /// </summary>
    private static bool TriggerMatches(
        MachineServiceTriggerState baseline,
        MachineServiceTriggerState current)
    {
        return baseline.TriggerType == current.TriggerType &&
               baseline.Action == current.Action &&
               baseline.SubType == current.SubType &&
               SequenceMatches(baseline.DataItems, current.DataItems, static (left, right) =>
                   left.DataType == right.DataType && BytesMatch(left.Data, right.Data));
    }

    /// <summary>
    /// Environment names compare case-insensitively, in line with how ValidateEnvironment treats
    /// them.
    /// </summary>
    private static bool EnvironmentMatches(
        MachineEnvironmentVariableState baseline,
        MachineEnvironmentVariableState current)
    {
        return string.Equals(baseline.Name, current.Name, StringComparison.OrdinalIgnoreCase) &&
               OptionalEnvironmentRegistryValueMatches(baseline.Value, current.Value);
    }

    /// <summary>
    /// Unlike RegistryValueMatches, the value name here ignores case, so "Path" and "PATH" count as
    /// the same value when kind and bytes agree.
    /// </summary>
    private static bool OptionalEnvironmentRegistryValueMatches(
        MachineRegistryValueState? baseline,
        MachineRegistryValueState? current)
    {
        if (ReferenceEquals(baseline, current))
        {
            return true;
        }

        return baseline is not null && current is not null &&
               string.Equals(baseline.Name, current.Name, StringComparison.OrdinalIgnoreCase) &&
               baseline.Kind == current.Kind &&
               BytesMatch(baseline.Data, current.Data);
    }

    private static bool OptionalRegistryValueMatches(
        MachineRegistryValueState? baseline,
        MachineRegistryValueState? current)
    {
        if (ReferenceEquals(baseline, current))
        {
            return true;
        }

        return baseline is not null && current is not null && RegistryValueMatches(baseline, current);
    }

    /// <summary>
    /// Every captured property must agree. Name compares case-sensitively here, although
    /// ValidateFirewall accepts names in any case.
    /// </summary>
    private static bool FirewallMatches(
        MachineFirewallRuleState baseline,
        MachineFirewallRuleState current)
    {
        return string.Equals(baseline.Name, current.Name, StringComparison.Ordinal) &&
               string.Equals(baseline.Description, current.Description, StringComparison.Ordinal) &&
               string.Equals(baseline.ApplicationName, current.ApplicationName, StringComparison.Ordinal) &&
               string.Equals(baseline.ServiceName, current.ServiceName, StringComparison.Ordinal) &&
               baseline.Protocol == current.Protocol &&
               string.Equals(baseline.LocalPorts, current.LocalPorts, StringComparison.Ordinal) &&
               string.Equals(baseline.RemotePorts, current.RemotePorts, StringComparison.Ordinal) &&
               string.Equals(baseline.LocalAddresses, current.LocalAddresses, StringComparison.Ordinal) &&
               string.Equals(baseline.RemoteAddresses, current.RemoteAddresses, StringComparison.Ordinal) &&
               string.Equals(baseline.IcmpTypesAndCodes, current.IcmpTypesAndCodes, StringComparison.Ordinal) &&
               baseline.Direction == current.Direction &&
               OptionalStringSequenceMatches(baseline.Interfaces, current.Interfaces) &&
               string.Equals(baseline.InterfaceTypes, current.InterfaceTypes, StringComparison.Ordinal) &&
               baseline.Enabled == current.Enabled &&
               string.Equals(baseline.Grouping, current.Grouping, StringComparison.Ordinal) &&
               baseline.Profiles == current.Profiles &&
               baseline.EdgeTraversal == current.EdgeTraversal &&
               baseline.Action == current.Action &&
               baseline.EdgeTraversalOptions == current.EdgeTraversalOptions &&
               string.Equals(baseline.LocalAppPackageId, current.LocalAppPackageId, StringComparison.Ordinal) &&
               string.Equals(baseline.LocalUserOwner, current.LocalUserOwner, StringComparison.Ordinal) &&
               string.Equals(baseline.LocalUserAuthorizedList, current.LocalUserAuthorizedList, StringComparison.Ordinal) &&
               string.Equals(baseline.RemoteUserAuthorizedList, current.RemoteUserAuthorizedList, StringComparison.Ordinal) &&
               string.Equals(baseline.RemoteMachineAuthorizedList, current.RemoteMachineAuthorizedList, StringComparison.Ordinal) &&
               baseline.SecureFlags == current.SecureFlags;
    }

    /// <summary>
    /// The descriptor goes through MachineHostsSecurityDescriptorComparer.AreEquivalent instead of
    /// ordinal string equality. Attributes compare as nullable values, so both null counts as
    /// equal.
    /// </summary>
    private static bool HostsMatches(MachineHostsFileState baseline, MachineHostsFileState current)
    {
        return baseline.Existed == current.Existed &&
               baseline.Attributes == current.Attributes &&
               BytesMatch(baseline.Contents, current.Contents) &&
               MachineHostsSecurityDescriptorComparer.AreEquivalent(
                   baseline.SecurityDescriptorSddl,
                   current.SecurityDescriptorSddl);
    }

    /// <summary>
    /// Interfaces may be absent; null and an empty list are different, because only matching
    /// references or two non-null lists can match.
    /// </summary>
    private static bool OptionalStringSequenceMatches(
        IReadOnlyList<string>? baseline,
        IReadOnlyList<string>? current)
    {
        if (ReferenceEquals(baseline, current))
        {
            return true;
        }
        return baseline is not null && current is not null &&
               SequenceMatches(baseline, current, static (left, right) =>
                   string.Equals(left, right, StringComparison.Ordinal));
    }

    /// <summary>
    /// A shared reference, including both null, returns true without examining content. Otherwise
    /// both must be non-null with equal length and bytes.
    /// </summary>
    private static bool BytesMatch(byte[]? baseline, byte[]? current)
    {
        if (ReferenceEquals(baseline, current))
        {
            return true;
        }
        return baseline is not null && current is not null &&
               baseline.AsSpan().SequenceEqual(current);
    }

    /// <summary>
    /// Order-sensitive: the counts must match first, then each index pair must satisfy the
    /// predicate. For example, [a,b] against [b,a] is false.
    /// </summary>
    private static bool SequenceMatches<T>(
        IReadOnlyList<T> baseline,
        IReadOnlyList<T> current,
        Func<T, T, bool> matches)
    {
        if (ReferenceEquals(baseline, current))
        {
            return true;
        }
        if (baseline.Count != current.Count)
        {
            return false;
        }
        for (var index = 0; index < baseline.Count; index++)
        {
            if (!matches(baseline[index], current[index]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Order-insensitive matching. Each baseline item claims the first unused current item it
    /// matches, so duplicates must appear the same number of times. For example, baseline [r1,r1]
    /// against current [r1,r2]: the first r1 takes index 0, the second finds nothing, and the
    /// result is false. The cost is up to baseline.Count × current.Count predicate calls.
    /// </summary>
    private static bool MultisetMatches<T>(
        IReadOnlyList<T> baseline,
        IReadOnlyList<T> current,
        Func<T, T, bool> matches)
    {
        if (ReferenceEquals(baseline, current))
        {
            return true;
        }
        if (baseline.Count != current.Count)
        {
            return false;
        }

        // Marks current items already paired, so one current rule cannot satisfy two baseline
        // rules.
        var usedCurrent = new bool[current.Count];
        foreach (var baselineValue in baseline)
        {
            var found = -1;
            for (var index = 0; index < current.Count; index++)
            {
                if (usedCurrent[index] || !matches(baselineValue, current[index]))
                {
                    continue;
                }
                found = index;
                break;
            }
            if (found < 0)
            {
                return false;
            }
            usedCurrent[found] = true;
        }
        return true;
    }

    /// <summary>
    /// The journal must hold exactly one entry per expected name, ignoring case. The counts must
    /// match, no entry may be null, names must be distinct, and every expected name must be
    /// present. For example, expected [A,B] passes with [b,a] but fails with [A,a], which has a
    /// duplicate.
    /// </summary>
    private static void ValidateEnvironment(
        IReadOnlyList<MachineEnvironmentVariableState> variables,
        IReadOnlyList<string> expectedNames)
    {
        // The null check comes before the name projection in the || chain, so a null entry throws
        // the mismatch error rather than a NullReferenceException.
        if (variables.Count != expectedNames.Count ||
            variables.Any(static variable => variable is null) ||
            variables
                .Select(static variable => variable.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() != variables.Count ||
            expectedNames.Any(expected =>
                !variables.Any(variable =>
                    string.Equals(variable.Name, expected, StringComparison.OrdinalIgnoreCase))))
        {
            throw new InvalidDataException("Uninstall journal environment variable set does not match this installer.");
        }

        foreach (var variable in variables)
        {
            if (!IsBoundedName(variable.Name))
            {
                throw new InvalidDataException("Environment variable name is invalid.");
            }
            // A null Value stands for a variable that was absent at capture. When a value is
            // present, its own name must equal the variable name, ignoring case.
            if (variable.Value is not null)
            {
                if (!string.Equals(variable.Value.Name, variable.Name, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"Environment variable '{variable.Name}' value name is inconsistent.");
                }
                ValidateRegistryValue(variable.Value);
            }
        }
    }

    /// <summary>
    /// There is no count or presence check, only a name filter. An expected name may have several
    /// captured rules or none, but a rule under any other name rejects the journal.
    /// </summary>
    private static void ValidateFirewall(
        IReadOnlyList<MachineFirewallRuleState> rules,
        IReadOnlyCollection<string> expectedNames)
    {
        // Only rules under this installer's names may be restored. A name may have any number of
        // captured rules, none when the rule did not exist before.
        if (rules.Any(rule => rule is null || !IsBoundedName(rule.Name) ||
                !expectedNames.Contains(rule.Name!, StringComparer.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Uninstall journal firewall rules do not match this installer.");
        }
    }

    /// <summary>
    /// An absent hosts file must carry no metadata; a present one needs bounded contents, a
    /// restorable attribute set and a parseable descriptor.
    /// </summary>
    private static void ValidateHosts(MachineHostsFileState hosts)
    {
        if (!hosts.Existed)
        {
            if (hosts.Contents is not null || hosts.SecurityDescriptorSddl is not null || hosts.Attributes is not null)
            {
                throw new InvalidDataException("Missing hosts file has persisted metadata.");
            }
            return;
        }

        // Only the listed attribute flags are allowed, so flags such as Directory, ReparsePoint,
        // Compressed or Encrypted fail. Normal is accepted only alone: Normal|Hidden is rejected,
        // while Hidden|ReadOnly passes.
        if (hosts.Contents is null || hosts.Contents.Length > MaximumHostsBytes ||
            hosts.Attributes is null ||
            (hosts.Attributes.Value & ~(FileAttributes.Archive | FileAttributes.Hidden |
                FileAttributes.Normal | FileAttributes.ReadOnly | FileAttributes.System |
                FileAttributes.Temporary | FileAttributes.Offline | FileAttributes.NotContentIndexed)) != 0 ||
            ((hosts.Attributes.Value & FileAttributes.Normal) != 0 &&
             hosts.Attributes.Value != FileAttributes.Normal))
        {
            throw new InvalidDataException("Hosts rollback bytes or file attributes cannot be restored exactly.");
        }
        // The descriptor is checked last, after contents and attributes.
        ValidateSecurityDescriptor(hosts.SecurityDescriptorSddl, "hosts");
    }

    private static void ValidateRegistryTree(MachineRegistryTreeState? tree)
    {
        // The tree needs 1 to 128 keys, exactly one root key with an empty path, and no two paths
        // equal when case is ignored.
        if (tree?.Keys is null || tree.Keys.Count is < 1 or > 128 ||
            tree.Keys.Count(static key => key.RelativePath.Length == 0) != 1 ||
            tree.Keys.Select(static key => key.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                tree.Keys.Count)
        {
            throw new InvalidDataException("Service registry tree shape is invalid.");
        }

        long total = 0;
        // The case-insensitive set serves the parent check after the loop.
        var paths = tree.Keys.Select(key => key.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var key in tree.Keys)
        {
            // Depth is checked before path syntax, so a very deep path reports the depth error
            // first.
            if (RegistryPathDepth(key.RelativePath) > MaximumRegistryTreeDepth)
            {
                throw new InvalidDataException("Service registry tree depth exceeds the safety limit.");
            }
            if (!IsSafeRelativeRegistryPath(key.RelativePath) ||
                key.Values is null || key.Values.Count > 512 ||
                key.Values.Select(static value => value.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                    key.Values.Count)
            {
                throw new InvalidDataException("Service registry key snapshot is invalid.");
            }
            ValidateSecurityDescriptor(key.SecurityDescriptorSddl, "service registry key");
            foreach (var value in key.Values)
            {
                ValidateRegistryValue(value);
                // The running total spans every key in the tree. Five values of 1 MiB each pass
                // the per-value limit, but the total reaches 5 MiB and is rejected. The checked
                // arithmetic throws OverflowException instead of wrapping.
                total = checked(total + value.Data.Length);
                if (total > MaximumRegistryBytes)
                {
                    throw new InvalidDataException("Service registry snapshot exceeds the safety limit.");
                }
            }
        }

        // Each non-root path needs its immediate parent captured: "A\B\C" needs "A\B", and "A"
        // needs the root "". Because the root is guaranteed, every key connects back to it.
        foreach (var path in paths.Where(static path => path.Length > 0))
        {
            var separator = path.LastIndexOf('\\');
            var parent = separator < 0 ? string.Empty : path[..separator];
            if (!paths.Contains(parent))
            {
                throw new InvalidDataException($"Service registry key '{path}' has no captured parent.");
            }
        }
    }

    private static void ValidateScmConfiguration(MachineServiceScmConfigurationState? configuration)
    {
        // ServiceSidType must be 0, 1 or 3. Required privileges are capped at 64 and must be
        // non-blank, bounded, free of control characters and distinct by exact string. Triggers
        // are capped at 64 entries.
        if (configuration is null || !IsBoundedText(configuration.Description, allowNull: true) ||
            configuration.ServiceSidType is not (0 or 1 or 3) ||
            configuration.RequiredPrivileges is null || configuration.RequiredPrivileges.Count > 64 ||
            configuration.RequiredPrivileges.Any(static privilege =>
                string.IsNullOrWhiteSpace(privilege) || !IsBoundedName(privilege) ||
                privilege.Any(char.IsControl)) ||
            configuration.RequiredPrivileges.Distinct(StringComparer.Ordinal).Count() !=
                configuration.RequiredPrivileges.Count ||
            configuration.Triggers is null || configuration.Triggers.Count > 64 ||
            configuration.LaunchProtected > 3)
        {
            throw new InvalidDataException("Service SCM extended configuration is invalid.");
        }
        // Any load-order group, or a nonzero tag, rejects the service outright, even though both
        // pass the shape check above.
        if (configuration.LoadOrderGroup is not null || configuration.TagId != 0)
        {
            throw new InvalidDataException("Services with load-order groups cannot be restored exactly.");
        }
        // LaunchProtected values 1 to 3 pass the range check above but are rejected here, so only
        // 0 gets through.
        if (configuration.LaunchProtected != 0)
        {
            throw new InvalidDataException("A protected service cannot be restored by this installer.");
        }

        // Each data item may hold up to 1024 bytes, and the sum across all triggers is capped at 1
        // MiB. The checked addition turns overflow into an exception.
        long total = 0;
        foreach (var trigger in configuration.Triggers)
        {
            // A trigger is rejected when it is null, when its type is outside 1 to 20 or its
            // action outside 1 to 2, when it has no data list, or when it holds more than 64 data
            // items.
            if (trigger is null || trigger.TriggerType is < 1 or > 20 ||
                trigger.Action is < 1 or > 2 || trigger.DataItems is null ||
                trigger.DataItems.Count > 64)
            {
                throw new InvalidDataException("Service trigger configuration is invalid.");
            }
            foreach (var data in trigger.DataItems)
            {
                if (data is null || data.DataType is < 1 or > 5 || data.Data is null ||
                    data.Data.Length > 1024)
                {
                    throw new InvalidDataException("Service trigger data is invalid.");
                }
                total = checked(total + data.Data.Length);
                if (total > 1024 * 1024)
                {
                    throw new InvalidDataException("Service trigger data exceeds the safety limit.");
                }
            }
        }
    }

    private static void ValidateRegistryValue(MachineRegistryValueState value)
    {
        // Kind must be at most 11 and not 6. Data must be present and at most 1 MiB, and an empty
        // array is allowed. The name may be empty but not null.
        if (value is null || !IsBoundedName(value.Name) || value.Kind > 11 || value.Kind == 6 ||
            value.Data is null || value.Data.Length > 1024 * 1024)
        {
            throw new InvalidDataException("Registry value snapshot is invalid.");
        }
    }

    /// <summary>
    /// The empty path is the root and always accepted. Any other path must avoid '/', NUL and a
    /// leading or trailing backslash, and each segment must be 1 to 255 characters and not "..".
    /// For example, "A\\B" with a doubled backslash has an empty segment and fails.
    /// </summary>
    private static bool IsSafeRelativeRegistryPath(string path)
    {
        if (path.Length == 0)
        {
            return true;
        }
        if (path.Length > MaximumTextLength || path.Contains('/') || path.Contains('\0') ||
            path.StartsWith('\\') || path.EndsWith('\\'))
        {
            return false;
        }
        return path.Split('\\').All(segment =>
            segment.Length is > 0 and <= MaximumRegistryKeyNameLength && segment != "..");
    }

    /// <summary>
    /// The segment count is separators plus one, or zero for the root; IsSafeRelativeRegistryPath
    /// guarantees no empty segments inflate it.
    /// </summary>
    private static int RegistryPathDepth(string path) =>
        path.Length == 0 ? 0 : path.Count(static character => character == '\\') + 1;

    /// <summary>
    /// Accepts the empty string; only null, over-length text or an embedded NUL fail.
    /// </summary>
    private static bool IsBoundedName(string? value) =>
        value is not null && value.Length <= MaximumTextLength && !value.Contains('\0');

    /// <summary>
    /// Same rule as IsBoundedName, except the caller chooses whether null passes.
    /// </summary>
    private static bool IsBoundedText(string? value, bool allowNull) =>
        value is null ? allowNull : value.Length <= MaximumTextLength && !value.Contains('\0');

    /// <summary>
    /// A blank descriptor, or one over 65,536 characters, fails before parsing. Parsing uses the
    /// RawSecurityDescriptor constructor only to reject malformed SDDL. ArgumentException and
    /// InvalidOperationException become InvalidDataException prefixed with the boundary label, and
    /// other exceptions propagate unchanged.
    /// </summary>
    private static void ValidateSecurityDescriptor(string? sddl, string boundary)
    {
        if (string.IsNullOrWhiteSpace(sddl) || sddl.Length > 64 * 1024)
        {
            throw new InvalidDataException($"{boundary} security descriptor is missing or oversized.");
        }

        try
        {
            _ = new RawSecurityDescriptor(sddl);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            throw new InvalidDataException($"{boundary} security descriptor is invalid.", exception);
        }
    }
}
