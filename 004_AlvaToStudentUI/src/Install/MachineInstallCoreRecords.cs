/*
 * Immutable records hold machine settings for the installer: an environment variable paired with
 * an optional registry value, and a firewall rule whose protocol, direction, profiles and action
 * are plain integers; the rule's trailing parameters default to 0 or null, so callers may omit
 * them.
 */
namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Value is nullable, so an entry can hold only the Name with no registry value attached.
/// </summary>
public sealed record MachineEnvironmentVariableState(
    string Name,
    MachineRegistryValueState? Value);

/// <summary>
/// Complete firewall rule representation.
/// </summary>
public sealed record MachineFirewallRuleState(
    string? Name,
    string? Description,
    string? ApplicationName,
    string? ServiceName,
    int Protocol,
    string? LocalPorts,
    string? RemotePorts,
    string? LocalAddresses,
    string? RemoteAddresses,
    string? IcmpTypesAndCodes,
    int Direction,
    IReadOnlyList<string> Interfaces,
    string? InterfaceTypes,
    bool Enabled,
    string? Grouping,
    int Profiles,
    bool EdgeTraversal,
    int Action,
    int EdgeTraversalOptions = 0,
    string? LocalAppPackageId = null,
    string? LocalUserOwner = null,
    string? LocalUserAuthorizedList = null,
    string? RemoteUserAuthorizedList = null,
    string? RemoteMachineAuthorizedList = null,
    int SecureFlags = 0);
