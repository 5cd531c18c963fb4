using AlvaTo.Common.Bridge;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Holds the current consent and exposes it via <see cref="AsProvider"/>.
/// A consent change raises <see cref="Changed"/>.
/// </summary>
public sealed class MutableConsentProvider
{
    private readonly object _lock = new();
    private Consent _current;
    /// <summary>
    /// Generation starts at 0 and rises only when the consent actually changes.
    /// </summary>
    private long _generation;

    public event EventHandler<ConsentChangedEventArgs>? Changed;

    public MutableConsentProvider(Consent initial)
    {
        ArgumentNullException.ThrowIfNull(initial);
        _current = initial;
    }

    public Consent Current
    {
        get { lock (_lock) return _current; }
    }

    /// <summary>
    /// Atomically returns the current consent object and its generation.
    /// </summary>
    public ConsentGenerationSnapshot GetSnapshot()
    {
        lock (_lock) return new ConsentGenerationSnapshot(_current, _generation);
    }

    public void Update(Consent next)
    {
        UpdateCore(next, expectedGeneration: null);
    }

    /// <summary>
    /// Compare-and-swap update. Returns false without changing state or
    /// raising <see cref="Changed"/> when the generation no longer matches.
    /// </summary>
    public bool TryUpdate(Consent next, long expectedGeneration)
    {
        return UpdateCore(next, expectedGeneration);
    }

    private bool UpdateCore(Consent next, long? expectedGeneration)
    {
        ArgumentNullException.ThrowIfNull(next);
        Consent previous;
        lock (_lock)
        {
            // A stale expected generation leaves state unchanged and raises no event. Plain Update
            // skips this check.
            if (expectedGeneration is { } expected && expected != _generation)
            {
                return false;
            }

            previous = _current;
            // When next == current, the call still succeeds, but the generation stays the same and
            // no event fires.
            if (previous == next)
            {
                return true;
            }

            // Checked arithmetic throws OverflowException at long.MaxValue before any state is
            // written, instead of wrapping.
            var nextGeneration = checked(_generation + 1);
            _current = next;
            _generation = nextGeneration;
        }

        // The event is raised outside the lock, so handlers never run while it is held. Events
        // from racing updates may arrive in either order.
        Changed?.Invoke(this, new ConsentChangedEventArgs(previous, next));
        return true;
    }

    /// <summary>
    /// Closure returning the current consent.
    /// </summary>
    public Func<Consent?> AsProvider()
    {
        // The closure reads Current on each call, so it always returns the latest consent rather
        // than a captured one.
        return () => Current;
    }
}

public sealed record ConsentGenerationSnapshot(Consent Consent, long Generation);

public sealed class ConsentChangedEventArgs : EventArgs
{
    public ConsentChangedEventArgs(Consent previous, Consent current)
    {
        Previous = previous;
        Current = current;
    }

    public Consent Previous { get; }
    public Consent Current { get; }
}
