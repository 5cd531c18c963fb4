/*
 * A record that pairs a connectivity flag with an optional reason string.
 */
namespace AlvaTo.Service.Backend.Models;

public sealed record InternetConnectivityStatus(bool IsConnected, string? Reason);
