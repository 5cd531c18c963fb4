/*
 * Wraps one auth context with a process-wide increasing number and tracks who still reads it.
 * Leases come from TryAcquire and are counted until ReleaseLease; Revoke stops new leases, and
 * DispatchInvalidation cancels InvalidationToken once so holders can stop using the context. When
 * the generation is revoked, dispatched and has no leases left, reached in any order, the token
 * source is disposed and WhenDrained completes.
 */
using System.Threading;

namespace AlvaTo.Service.Auth;

internal sealed class ValvaNorAuthGeneration
{
    /// <summary>
    /// Shared by all instances; the first generation created gets 1.
    /// </summary>
    private static long _nextGeneration;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _invalidation = new();
    private readonly TaskCompletionSource _drained = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _revoked;
    private bool _dispatchComplete;
    private bool _cancellationDisposed;
    private int _leaseCount;
    private int _dispatchStarted;

    private ValvaNorAuthGeneration(ValvaNorAuthContext context)
    {
        Context = context;
        Generation = Interlocked.Increment(ref _nextGeneration);
    }

    internal ValvaNorAuthContext Context { get; }
    internal long Generation { get; }
    internal CancellationToken InvalidationToken => _invalidation.Token;
    internal Task WhenDrained => _drained.Task;

    internal static ValvaNorAuthGeneration Create(ValvaNorAuthContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return new ValvaNorAuthGeneration(context);
    }

    internal ValvaNorAuthSnapshotLease? TryAcquire()
    {
        lock (_gate)
        {
            if (_revoked)
            {
                return null;
            }
            _leaseCount++;
            return new ValvaNorAuthSnapshotLease(this);
        }
    }

    internal void RequireCurrent()
    {
        lock (_gate)
        {
            if (_revoked)
            {
                throw new InvalidOperationException(
                    "ValvaNor login credentials are no longer current.");
            }
        }
    }

    internal void Revoke()
    {
        lock (_gate)
        {
            _revoked = true;
        }
    }

    internal void DispatchInvalidation()
    {
        // Only the first call cancels; later calls return at once, even while the first is still
        // running callbacks.
        if (Interlocked.Exchange(ref _dispatchStarted, 1) != 0)
        {
            return;
        }
        try
        {
            _invalidation.Cancel();
        }
        finally
        {
            // Marked complete in finally even if a callback throws, so draining is not blocked by
            // a failing callback.
            lock (_gate)
            {
                _dispatchComplete = true;
                CompleteDrainIfPossible();
            }
        }
    }

    internal void ReleaseLease()
    {
        lock (_gate)
        {
            if (_leaseCount > 0)
            {
                _leaseCount--;
            }
            CompleteDrainIfPossible();
        }
    }

    private void CompleteDrainIfPossible()
    {
        // Runs once. Example: revoked and dispatched with two leases; the first ReleaseLease
        // leaves one and returns, the second reaches zero, disposes the source and completes
        // WhenDrained.
        if (!_revoked || !_dispatchComplete || _leaseCount != 0 || _cancellationDisposed)
        {
            return;
        }
        _cancellationDisposed = true;
        _invalidation.Dispose();
        _drained.TrySetResult();
    }
}
