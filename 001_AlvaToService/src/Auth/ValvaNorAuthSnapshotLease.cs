/*
 * Holds one counted lease on a generation until disposed, giving access to its context and
 * invalidation token.
 */
using System.Threading;

namespace AlvaTo.Service.Auth;

internal sealed class ValvaNorAuthSnapshotLease : IDisposable
{
    private ValvaNorAuthGeneration? _generation;

    internal ValvaNorAuthSnapshotLease(ValvaNorAuthGeneration generation)
    {
        _generation = generation;
    }

    internal CancellationToken InvalidationToken
    {
        get
        {
            return RequireLease().InvalidationToken;
        }
    }

    internal ValvaNorAuthContext RequireCurrent()
    {
        var generation = RequireLease();
        generation.RequireCurrent();
        return generation.Context;
    }

    public void Dispose()
    {
        // Swapping to null makes a second Dispose release nothing; afterwards every member throws
        // ObjectDisposedException.
        Interlocked.Exchange(ref _generation, null)?.ReleaseLease();
    }

    private ValvaNorAuthGeneration RequireLease()
    {
        return Volatile.Read(ref _generation)
            ?? throw new ObjectDisposedException(nameof(ValvaNorAuthSnapshotLease));
    }
}
