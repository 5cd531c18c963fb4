using System.Net;
using AlvaTo.Service.Guards.Network;
using Serilog.Core;

namespace AlvaTo.Service.Tests.Guards;

public sealed class NetworkEnforcementTests
{
    [Fact]
    public void Allowlist_StartsWithWildcardBlock_ThenHeavierPermitsPerHostAndDns()
    {
        var v4 = IPAddress.Parse("203.0.113.7");
        var v6 = IPAddress.Parse("2001:db8::1");
        var dns = IPAddress.Parse("198.51.100.53");

        // The host list names v4 twice but yields one permit. An address that is both a host and a
        // DNS server still gets its own DNS permit.
        var specs = WfpFilterBuilder.Build([v4, v6, v4], [dns, v4]);

        // The wildcard block has weight 10 and every permit has 100, so permits win. Hosts come in
        // first-seen order, then DNS servers. The prefix is 32 for IPv4 and 128 for IPv6.
        WfpFilterSpec[] expected =
            [
                new WfpFilterSpec(WfpAction.Block, null, 0, 443, WfpProtocol.Tcp, 10, "alvato.block.https.wildcard"),
                new WfpFilterSpec(WfpAction.Permit, v4, 32, 443, WfpProtocol.Tcp, 100, "alvato.allow.https.203.0.113.7"),
                new WfpFilterSpec(WfpAction.Permit, v6, 128, 443, WfpProtocol.Tcp, 100, "alvato.allow.https.2001:db8::1"),
                new WfpFilterSpec(WfpAction.Permit, dns, 32, 53, WfpProtocol.Udp, 100, "alvato.allow.dns.198.51.100.53"),
                new WfpFilterSpec(WfpAction.Permit, v4, 32, 53, WfpProtocol.Udp, 100, "alvato.allow.dns.203.0.113.7"),
            ];
        Assert.Equal(expected, specs.ToArray());
    }

    [Fact]
    public async Task BlockedDomains_ResolvedThroughCache_BecomeOneHttpsBlockPerAddress()
    {
        var queries = new List<string>();
        var answers = new Dictionary<string, IPAddress[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["youtube.com"] = [IPAddress.Parse("192.0.2.1"), IPAddress.Parse("192.0.2.2")],
            ["m.youtube.com"] = [IPAddress.Parse("192.0.2.2")],
        };
        var cache = new DnsHostCache(Logger.None, (host, _) =>
        {
            queries.Add(host);
            return answers.TryGetValue(host, out var a) ? Task.FromResult(a) : throw new System.Net.Sockets.SocketException();
        });

        // Duplicates, case and a trailing dot fold into one name, and blanks are skipped. The
        // failing "gone.example" is dropped rather than thrown. That leaves three lookups:
        // youtube.com, m.youtube.com and gone.example.
        var ips = await cache.ResolveAllAsync(["youtube.com", "M.YouTube.com.", " ", "gone.example", "youtube.com"], CancellationToken.None);
        var specs = WfpFilterBuilder.BuildFocusTimeBlocklist(ips);

        Assert.Equal(["192.0.2.1", "192.0.2.2"], specs.Select(s => s.Destination!.ToString()));
        // These blocks cover any protocol on 443, not only TCP.
        Assert.All(specs, s => Assert.Equal((WfpAction.Block, 443, WfpProtocol.Any, 32), (s.Action, s.RemotePort!.Value, s.Protocol, s.PrefixLength)));
        Assert.Equal(3, queries.Count);
    }

    [Fact]
    public async Task DnsHostCache_KeepsAnswersUntilInvalidated()
    {
        int calls = 0;
        var cache = new DnsHostCache(Logger.None, (_, _) => { calls++; return Task.FromResult(new[] { IPAddress.Loopback }); });

        await cache.ResolveAllAsync(["a.example"], CancellationToken.None);
        // The cache key ignores case, so "A.example" is a hit.
        await cache.ResolveAllAsync(["A.example"], CancellationToken.None);
        Assert.Equal(1, calls);

        cache.Invalidate();
        await cache.ResolveAllAsync(["a.example"], CancellationToken.None);
        Assert.Equal(2, calls);
    }

    /// <summary>
    /// A missing value and "off" both leave the bypass disabled.
    /// </summary>
    [Theory]
    [InlineData(null, "x.example")]
    [InlineData("off", "x.example")]
    public void DevelopmentBypass_OnlyExplicitOnValuesEnable(string? enabled, string? domains) =>
        Assert.Empty(NetworkDevelopmentBypassPolicy.ResolveDomains(Env(enabled, domains)));

    [Fact]
    public void DevelopmentBypass_AppendsNormalizedConfiguredDomainsToDefaults()
    {
        // With only blanks configured, the very DefaultDomains instance comes back.
        Assert.Same(NetworkDevelopmentBypassPolicy.DefaultDomains, NetworkDevelopmentBypassPolicy.ResolveDomains(Env("TRUE", " ")));

        // Scheme, path and case are stripped, and both comma and semicolon separate entries.
        // github.com is not appended.
        string[] resolved = NetworkDevelopmentBypassPolicy.ResolveDomains(Env("1", "https://X.example/path, github.com;y.example"));

        Assert.Equal(NetworkDevelopmentBypassPolicy.DefaultDomains.Concat(["x.example", "y.example"]), resolved);
    }

    /// <summary>
    /// Only the two bypass variables have values. Every other name reads as unset.
    /// </summary>
    private static Func<string, string?> Env(string? enabled, string? domains) =>
        name => name == NetworkDevelopmentBypassPolicy.EnabledEnvVar ? enabled
            : name == NetworkDevelopmentBypassPolicy.DomainsEnvVar ? domains : null;
}
