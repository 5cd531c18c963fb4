using System.Text.RegularExpressions;
using AlvaTo.Service.Guards.Network;
using Serilog.Core;

namespace AlvaTo.Service.Tests.Guards;

public sealed class PacProxyTests
{
    /// <summary>
    /// The proxy line the PAC returns for blocked hosts.
    /// </summary>
    private const string Blackhole = "PROXY 127.0.0.1:1";

    [Fact]
    public async Task Server_ServesPacThatProxiesBlockedHostsAndFollowsPolicyUpdates()
    {
        // The blank entry must not become a rule.
        await using var server = new PacProxyServer(Logger.None, new PacProxyPolicy { BlockedDomains = ["youtube.com", " "] });
        // The client skips any system proxy so it reaches the PAC server directly.
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(10) };
        await server.StartAsync(CancellationToken.None);
        Assert.StartsWith("http://127.0.0.1:", server.PacUrl);

        using var response = await http.GetAsync(server.PacUrl);
        Assert.Equal("application/x-ns-proxy-autoconfig", response.Content.Headers.ContentType!.MediaType);
        string pac = await response.Content.ReadAsStringAsync();
        Assert.Equal(Blackhole, FindProxyForHost(pac, "youtube.com"));
        Assert.Equal(Blackhole, FindProxyForHost(pac, "www.youtube.com"));
        Assert.Equal("DIRECT", FindProxyForHost(pac, "example.org"));

        // In strict mode the closing return also sends every other host to the blackhole.
        server.UpdatePolicy(new PacProxyPolicy { BlockedDomains = ["youtube.com"], StrictMode = true });
        string strictPac = await http.GetStringAsync(server.PacUrl);
        Assert.Equal(Blackhole, FindProxyForHost(strictPac, "example.org"));
    }

    [Fact]
    public void RenderPac_StripsQuotesSoADomainCannotBreakOutOfTheScript()
    {
        // Removing the quotes leaves the whole entry as one literal domain, so no DIRECT can be
        // injected.
        string pac = new PacProxyPolicy { BlockedDomains = ["evil.com\"); return \"DIRECT"] }.RenderPac();

        Assert.Equal(Blackhole, FindProxyForHost(pac, "evil.com); return DIRECT"));
        Assert.Equal("DIRECT", FindProxyForHost(pac, "evil.com"));
    }

    /// <summary>
    /// Evaluates the rendered PAC the way a browser would for its two statement forms:
    /// <c>if (dnsDomainIs(host, "d") || host == "d") return "…";</c> in order, then the closing <c>return "…";</c>.
    /// dnsDomainIs is a plain suffix test.
    /// </summary>
    private static string FindProxyForHost(string pac, string host)
    {
        // The backreference requires the same domain on both sides of the ||.
        foreach (Match rule in Regex.Matches(pac, "if \\(dnsDomainIs\\(host, \"([^\"]*)\"\\) \\|\\| host == \"\\1\"\\) return \"([^\"]*)\";"))
        {
            // Rules are tried in order and the first match wins. The suffix test has no dot
            // boundary.
            if (host.EndsWith(rule.Groups[1].Value, StringComparison.Ordinal)) return rule.Groups[2].Value;
        }
        // The closing return is the only one indented by exactly two spaces at line start.
        return Regex.Match(pac, "^  return \"([^\"]*)\";", RegexOptions.Multiline).Groups[1].Value;
    }
}
