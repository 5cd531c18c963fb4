using System.Threading;
using System.Threading.Tasks;

namespace AlvaTo.Service.Auth;

/// <summary>
/// Holds one token with no locking. Clearing sets it to null, so a cleared store reads the same as
/// one never set.
/// </summary>
public sealed class InMemoryTokenStore : ITokenStore
{
    private string? _token;

    public Task SetAsync(string? token, CancellationToken ct)
    {
        _token = token;
        return Task.CompletedTask;
    }

    public Task<string?> GetAsync(CancellationToken ct) => Task.FromResult(_token);

    public Task ClearAsync(CancellationToken ct) => SetAsync(null, ct);
}
