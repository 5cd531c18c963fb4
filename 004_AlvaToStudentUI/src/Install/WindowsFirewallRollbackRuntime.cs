using System.Runtime.InteropServices;

namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Captures and restores the Windows Firewall rules under the installer's rule names through the
/// firewall's own automation objects (HNetCfg.FwPolicy2 and HNetCfg.FWRule), property for property.
/// </summary>
internal static class WindowsFirewallRollbackRuntime
{
    /// <summary>
    /// IANA protocol numbers, which the firewall's Protocol property uses.
    /// </summary>
    private const int IcmpV4 = 1;
    private const int Tcp = 6;
    private const int Udp = 17;
    private const int IcmpV6 = 58;
    /// <summary>
    /// Bounds the removal loop, so a Remove that never takes effect cannot spin forever; Restore
    /// then throws.
    /// </summary>
    private const int MaximumRulesPerName = 256;

    /// <summary>Every rule whose name is one of ruleNames, compared ignoring case.</summary>
    public static IReadOnlyList<MachineFirewallRuleState> Capture(IReadOnlyCollection<string> ruleNames)
    {
        ArgumentNullException.ThrowIfNull(ruleNames);
        // Duplicate names collapse, and names match case-insensitively.
        var names = new HashSet<string>(ruleNames, StringComparer.OrdinalIgnoreCase);
        dynamic policy = CreateObject("HNetCfg.FwPolicy2");
        var rules = new List<MachineFirewallRuleState>();
        // Every rule on the machine is enumerated, so each Capture call costs time in proportion
        // to the whole rule set.
        foreach (dynamic rule in policy.Rules)
        {
            // Rules without a name are never captured, so a captured Name is never null.
            string? name = rule.Name;
            if (name is not null && names.Contains(name))
            {
                rules.Add(ToState(rule));
            }
        }

        return rules;
    }

    /// <summary>
    /// Deletes every rule under the known names, then adds the captured rules back, so the names end
    /// up with exactly the captured set. An empty rule list simply removes the installer's rules.
    /// </summary>
    public static void Restore(IReadOnlyCollection<string> knownRuleNames, IReadOnlyList<MachineFirewallRuleState> rules)
    {
        ArgumentNullException.ThrowIfNull(knownRuleNames);
        ArgumentNullException.ThrowIfNull(rules);
        dynamic policy = CreateObject("HNetCfg.FwPolicy2");
        foreach (var name in knownRuleNames)
        {
            // Remove deletes one rule of that name per call.
            for (var attempt = 0; attempt < MaximumRulesPerName && Capture([name]).Count > 0; attempt++)
            {
                // Each loop check calls Capture again, which re-enumerates every firewall rule.
                policy.Rules.Remove(name);
            }

            // This check runs before any Add, so rules are never added while old rules remain
            // under a known name.
            if (Capture([name]).Count > 0)
            {
                throw new InvalidOperationException($"Firewall rules named '{name}' could not be removed.");
            }
        }

        // The firewall allows several rules with one name, so each captured rule is added
        // separately, in captured order.
        foreach (var state in rules)
        {
            policy.Rules.Add(ToRule(state));
        }
    }

    private static MachineFirewallRuleState ToState(dynamic rule)
    {
        // Interfaces comes back as an object array or null; any other value captures an empty
        // list, and a null element becomes an empty string.
        object? interfaces = rule.Interfaces;
        return new MachineFirewallRuleState(
            (string?)rule.Name,
            (string?)rule.Description,
            (string?)rule.ApplicationName,
            (string?)rule.serviceName,
            (int)rule.Protocol,
            (string?)rule.LocalPorts,
            (string?)rule.RemotePorts,
            (string?)rule.LocalAddresses,
            (string?)rule.RemoteAddresses,
            (string?)rule.IcmpTypesAndCodes,
            (int)rule.Direction,
            interfaces is object[] values ? values.Select(value => value?.ToString() ?? string.Empty).ToArray() : [],
            (string?)rule.InterfaceTypes,
            (bool)rule.Enabled,
            (string?)rule.Grouping,
            (int)rule.Profiles,
            (bool)rule.EdgeTraversal,
            (int)rule.Action,
            (int)rule.EdgeTraversalOptions,
            (string?)rule.LocalAppPackageId,
            (string?)rule.LocalUserOwner,
            (string?)rule.LocalUserAuthorizedList,
            (string?)rule.RemoteUserAuthorizedList,
            (string?)rule.RemoteMachineAuthorizedList,
            (int)rule.SecureFlags);
    }

    /// <summary>
    /// The protocol is set before ports and ICMP types, which the firewall accepts only for a
    /// matching protocol; absent values are left at the firewall's defaults.
    /// </summary>
    private static object ToRule(MachineFirewallRuleState state)
    {
        // A new rule starts with the firewall's defaults, which absent values leave in place.
        dynamic rule = CreateObject("HNetCfg.FWRule");
        rule.Name = state.Name;
        SetIfPresent(state.Description, value => rule.Description = value);
        SetIfPresent(state.ApplicationName, value => rule.ApplicationName = value);
        SetIfPresent(state.ServiceName, value => rule.serviceName = value);
        rule.Protocol = state.Protocol;
        // Ports are written only for TCP or UDP, and ICMP types only for ICMPv4 or ICMPv6; for any
        // other protocol those captured values are dropped.
        if (state.Protocol is Tcp or Udp)
        {
            SetIfPresent(state.LocalPorts, value => rule.LocalPorts = value);
            SetIfPresent(state.RemotePorts, value => rule.RemotePorts = value);
        }

        if (state.Protocol is IcmpV4 or IcmpV6)
        {
            SetIfPresent(state.IcmpTypesAndCodes, value => rule.IcmpTypesAndCodes = value);
        }

        SetIfPresent(state.LocalAddresses, value => rule.LocalAddresses = value);
        SetIfPresent(state.RemoteAddresses, value => rule.RemoteAddresses = value);
        rule.Direction = state.Direction;
        // An empty list leaves the property at its default instead of assigning an empty array.
        if (state.Interfaces.Count > 0)
        {
            // The COM property takes an array of objects, not of strings.
            rule.Interfaces = state.Interfaces.Cast<object>().ToArray();
        }

        SetIfPresent(state.InterfaceTypes, value => rule.InterfaceTypes = value);
        SetIfPresent(state.Grouping, value => rule.Grouping = value);
        rule.Profiles = state.Profiles;
        rule.EdgeTraversal = state.EdgeTraversal;
        rule.Action = state.Action;
        rule.EdgeTraversalOptions = state.EdgeTraversalOptions;
        SetIfPresent(state.LocalAppPackageId, value => rule.LocalAppPackageId = value);
        SetIfPresent(state.LocalUserOwner, value => rule.LocalUserOwner = value);
        SetIfPresent(state.LocalUserAuthorizedList, value => rule.LocalUserAuthorizedList = value);
        SetIfPresent(state.RemoteUserAuthorizedList, value => rule.RemoteUserAuthorizedList = value);
        SetIfPresent(state.RemoteMachineAuthorizedList, value => rule.RemoteMachineAuthorizedList = value);
        rule.SecureFlags = state.SecureFlags;
        rule.Enabled = state.Enabled;
        return rule;
    }

    private static void SetIfPresent(string? value, Action<string> set)
    {
        if (value is not null)
        {
            set(value);
        }
    }

    /// <summary>
    /// throwOnError makes an unregistered ProgID throw; a null instance becomes a COMException.
    /// </summary>
    private static dynamic CreateObject(string progId)
        => Activator.CreateInstance(Type.GetTypeFromProgID(progId, throwOnError: true)!)
            ?? throw new COMException($"{progId} is unavailable.");
}
