using System.Collections.Concurrent;
using System.Net;
using Serilog;

namespace AlvaTo.Service.Guards.Network;

/// <summary>
/// Resolves domain names to addresses for the WFP guard and keeps each answer until
/// <see cref="Invalidate"/>, so a domain named twice in one apply (blocked and dev-safe lists) is
/// looked up once. A name that fails to resolve contributes no address and is not kept.
/// </summary>
public sealed class DnsHostCache
{
    private readonly ILogger _logger;
    private readonly Func<string, CancellationToken, Task<IPAddress[]>> _resolver;
    private readonly ConcurrentDictionary<string, IPAddress[]> _entries = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="logger">Serilog logger.</param>
    /// <param name="resolver">Lookup used instead of <see cref="Dns.GetHostAddressesAsync(string, CancellationToken)"/>
    /// (tests inject one so no real DNS query is made); null uses the system resolver.</param>
    public DnsHostCache(ILogger logger, Func<string, CancellationToken, Task<IPAddress[]>>? resolver = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<DnsHostCache>();
        _resolver = resolver ?? Dns.GetHostAddressesAsync;
    }

    /// <summary>Drops every kept answer, so the next resolve queries DNS again.</summary>
    public void Invalidate() => _entries.Clear();

    /// <summary>
    /// Resolves every domain and returns the union of their addresses without duplicates, in the
    /// order the domains were given. Blank names are skipped; cancellation propagates.
    /// </summary>
    public async Task<IReadOnlyList<IPAddress>> ResolveAllAsync(IEnumerable<string> domains, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(domains);

        var hosts = domains
            .Select(d => d?.Trim().TrimEnd('.'))
            .Where(d => !string.IsNullOrEmpty(d))
            .Select(d => d!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var answers = await Task.WhenAll(hosts.Select(h => ResolveAsync(h, ct))).ConfigureAwait(false);

        var seen = new HashSet<IPAddress>();
        var result = new List<IPAddress>();
        foreach (var addresses in answers)
        {
            foreach (var address in addresses)
            {
                if (seen.Add(address)) result.Add(address);
            }
        }
        return result;
    }

    private async Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct)
    {
        if (_entries.TryGetValue(host, out var cached)) return cached;

        try
        {
            var addresses = await _resolver(host, ct).ConfigureAwait(false);
            _entries[host] = addresses;
            return addresses;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "DnsHostCache: {Host} 조회 실패 — 건너뜀", host);
            return Array.Empty<IPAddress>();
        }
    }
}
