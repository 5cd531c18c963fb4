/*
 * Immutable value record bundling the fields that describe one WFP filter.
 */
namespace AlvaTo.Service.Guards.Network;

public sealed record WfpFilterSpec(
    WfpAction Action,
    System.Net.IPAddress? Destination,
    int PrefixLength,
    int? RemotePort,
    WfpProtocol Protocol,
    ulong Weight,
    string Description);
