using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;

namespace AlvaTo.Service.Guards.Network;

/// <summary>
/// Pure value builder for the network default-deny topology:
/// <list type="number">
/// <item>A low-weight default BLOCK that drops every TCP/443 packet.</item>
/// <item>Per-destination high-weight PERMIT for each allowed IP
///       (IPv4 or IPv6) on TCP/443.</item>
/// <item>Per-destination high-weight PERMIT for each DNS server
///       (IP + UDP port 53).</item>
/// </list>
/// The builder returns immutable <see cref="WfpFilterSpec"/> records and
/// performs zero kernel interaction, so it can be unit-tested without WFP
/// availability.
/// </summary>
public static class WfpFilterBuilder {
    /// <summary>
    /// Permits must stay heavier than the blocks. WFP evaluates higher weights first within the
    /// sublayer, so an allowed destination is matched before the wildcard block drops it.
    /// </summary>
    public const ulong BlockWeight = 10UL;
    public const ulong PermitWeight = 100UL;
    public const int HttpsPort = 443;
    public const int DnsPort = 53;

    /// <summary>
    /// Build the ordered filter chain that the WFP guard installs in its
    /// dedicated sublayer.
    /// </summary>
    public static ImmutableArray<WfpFilterSpec> Build(
        IEnumerable<IPAddress> allowedIps,
        IEnumerable<IPAddress> dnsServers) {
        ArgumentNullException.ThrowIfNull(allowedIps);
        ArgumentNullException.ThrowIfNull(dnsServers);

        var builder = ImmutableArray.CreateBuilder<WfpFilterSpec>();

        // This filter is always emitted, so if both lists are empty the chain is just this filter
        // and all TCP/443 traffic is dropped.
        builder.Add(new WfpFilterSpec(
            Action: WfpAction.Block,
            Destination: null,
            PrefixLength: 0,
            RemotePort: HttpsPort,
            Protocol: WfpProtocol.Tcp,
            Weight: BlockWeight,
            Description: "alvato.block.https.wildcard"));

        // Both loops share this set. The port and protocol are part of the key, so an IP on both
        // lists gets an HTTPS and a DNS permit, while repeats within one list are skipped by their
        // string form.
        var allowedTuples = new HashSet<(string Address, int Port, WfpProtocol Protocol)>();
        foreach (var ip in allowedIps) {
            var key = (ip.ToString(), HttpsPort, WfpProtocol.Tcp);
            if (!allowedTuples.Add(key)) continue;
            // Exact-host match: 32 bits for IPv4, and every other family is given 128 as IPv6.
            var prefix = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
            builder.Add(new WfpFilterSpec(
                Action: WfpAction.Permit,
                Destination: ip,
                PrefixLength: prefix,
                RemotePort: HttpsPort,
                Protocol: WfpProtocol.Tcp,
                Weight: PermitWeight,
                Description: $"alvato.allow.https.{ip}"));
        }

        foreach (var ip in dnsServers) {
            var key = (ip.ToString(), DnsPort, WfpProtocol.Udp);
            if (!allowedTuples.Add(key)) continue;
            var prefix = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
            builder.Add(new WfpFilterSpec(
                Action: WfpAction.Permit,
                Destination: ip,
                PrefixLength: prefix,
                RemotePort: DnsPort,
                Protocol: WfpProtocol.Udp,
                Weight: PermitWeight,
                Description: $"alvato.allow.dns.{ip}"));
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Build the additive FOCUS_TIME blocklist. Each blocked IP receives one
    /// any-protocol HTTPS BLOCK.
    /// </summary>
    public static ImmutableArray<WfpFilterSpec> BuildFocusTimeBlocklist(
        IEnumerable<IPAddress> blockedIps) {
        ArgumentNullException.ThrowIfNull(blockedIps);
        var builder = ImmutableArray.CreateBuilder<WfpFilterSpec>();
        var seen = new HashSet<(string Address, int Port, WfpProtocol Protocol)>();
        foreach (var ip in blockedIps) {
            // This method uses its own set, so the result never depends on the allow chain. An
            // empty input yields an empty array.
            var key = (ip.ToString(), HttpsPort, WfpProtocol.Any);
            if (!seen.Add(key)) continue;
            var prefix = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
            builder.Add(new WfpFilterSpec(
                Action: WfpAction.Block,
                Destination: ip,
                PrefixLength: prefix,
                RemotePort: HttpsPort,
                Protocol: WfpProtocol.Any,
                Weight: BlockWeight,
                Description: $"alvato.focustime.block.https.{ip}"));
        }
        return builder.ToImmutable();
    }
}
