/*
 * Stands in for a WFP engine without touching the system: it only tracks whether it is started,
 * hands out increasing filter ids while started, and counts stops.
 */
using System.Net;

namespace AlvaTo.Service.Guards.Network;

/// <summary>
/// no-admin 환경에서 우아한 실패를 위한 no-op WFP 엔진.
/// </summary>
public sealed class NoOpWfpEngine : IWfpEngine, IDisposable
{
    private readonly HashSet<long> _filters = new();
    /// <summary>
    /// Ids start at 1 and are never reused, even after RemoveFilterAsync.
    /// </summary>
    private long _nextId = 1L;

    public bool IsStarted { get; private set; }

    public int UnregisterCount { get; private set; }

    public IReadOnlyCollection<long> ActiveFilters => _filters;

    public Task StartAsync(CancellationToken ct)
    {
        IsStarted = true;
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        if (IsStarted)
        {
            // Counted only when a running engine stops, so repeated StopAsync calls count once.
            UnregisterCount++;
            IsStarted = false;
        }

        return Task.CompletedTask;
    }

    public Task<long?> AddDropFilterAsync(IPAddress destination, int destinationPort, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (!IsStarted)
        {
            // Before StartAsync no filter is recorded and null is returned.
            return Task.FromResult<long?>(null);
        }

        long id = _nextId++;
        _filters.Add(id);
        return Task.FromResult<long?>(id);
    }

    public Task RemoveFilterAsync(long filterId, CancellationToken ct)
    {
        _filters.Remove(filterId);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Clears the filters but leaves IsStarted unchanged.
        _filters.Clear();
    }
}
