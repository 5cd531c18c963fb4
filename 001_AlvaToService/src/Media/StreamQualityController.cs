/*
 * Computes the effective stream quality tier from three inputs: a policy baseline, an optional
 * priority-boost override, and a set of suppression sources. StreamQualityTierPolicy.Merge
 * combines them. Every mutation runs through ApplyChange, which merges before and after the change
 * under one lock. Only when the merged tier differs does it log and raise ProfileChanged, after
 * the lock is released. The read properties also take the lock.
 */
using AlvaTo.Common.Media;
using Serilog;

namespace AlvaTo.Service.Media;

public sealed class StreamQualityController
{
    private readonly object _lock = new();
    private readonly ILogger _logger;
    /// <summary>
    /// Keys are reasons run through NormalizeSuppressionSource and compared case-insensitively. A
    /// suppression is lifted only by a call whose reason normalizes to the same key. Adding an
    /// existing key or removing an absent one changes nothing.
    /// </summary>
    private readonly HashSet<string> _priorityBoostSuppressions = new(StringComparer.OrdinalIgnoreCase);
    private StreamQualityTier _baseline = StreamQualityTier.Normal;
    private StreamQualityTier? _override;
    /// <summary>
    /// Sticky. Because RequestPriorityBoost ORs into it, one bypassing request keeps the bypass
    /// through later non-bypassing boosts. Only ReleasePriorityBoost clears it.
    /// </summary>
    private bool _overrideBypassesSuppression;

    public event EventHandler<StreamQualityChangedEventArgs>? ProfileChanged;

    public StreamQualityTier BaselineTier
    {
        get { lock (_lock) return _baseline; }
    }

    public StreamQualityTier? OverrideTier
    {
        get { lock (_lock) return _override; }
    }

    public bool PriorityBoostSuppressed
    {
        get { lock (_lock) return _priorityBoostSuppressions.Count > 0; }
    }

    public StreamQualityTier CurrentTier
    {
        get { lock (_lock) return MergeLocked(_baseline, _override); }
    }
    /// <summary>
    /// Derived from CurrentTier on every read rather than stored.
    /// </summary>
    public StreamQualityProfile CurrentProfile => StreamQualityProfile.For(CurrentTier);

    public StreamQualityController(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<StreamQualityController>();
    }

    public void SetBaseline(StreamQualityTier tier, string reason = "")
        => ApplyChange(() => _baseline = tier, NormalizeReason(reason, "baseline"));

    public void RequestPriorityBoost(string reason = "priorityBoost", bool bypassSuppression = false)
        => ApplyChange(
            () =>
            {
                _override = StreamQualityTier.Boost;
                _overrideBypassesSuppression |= bypassSuppression;
            },
            NormalizeReason(reason, "priorityBoost"));

    public void ReleasePriorityBoost(string reason = "priorityRelease")
        => ApplyChange(
            () =>
            {
                _override = null;
                _overrideBypassesSuppression = false;
            },
            NormalizeReason(reason, "priorityRelease"));

    public void SetPriorityBoostSuppressed(bool suppressed, string reason = "priorityBoostSuppressed")
    {
        var cause = NormalizeReason(reason, "priorityBoostSuppressed");
        // The normalized reason serves both as the log source and as the suppression key.
        var sourceKey = StreamQualityTierPolicy.NormalizeSuppressionSource(cause);
        ApplyChange(
            () =>
            {
                if (suppressed) _priorityBoostSuppressions.Add(sourceKey);
                else _priorityBoostSuppressions.Remove(sourceKey);
            },
            cause);
    }

    private StreamQualityTier MergeLocked(StreamQualityTier baseline, StreamQualityTier? @override)
    {
        // A bypassing override ignores suppression even while sources remain in the set.
        var effectiveSuppressed = _priorityBoostSuppressions.Count > 0 && !_overrideBypassesSuppression;
        return StreamQualityTierPolicy.Merge(baseline, @override, effectiveSuppressed);
    }

    private static string NormalizeReason(string reason, string fallback)
    {
        // A null or blank reason falls back, e.g. SetBaseline(tier, "  ") reports "baseline".
        // Otherwise the reason is trimmed.
        if (string.IsNullOrWhiteSpace(reason)) return fallback;
        return reason.Trim();
    }

    private void ApplyChange(Action mutate, string reason)
    {
        StreamQualityTier oldTier;
        StreamQualityTier newTier;
        StreamQualityTier baseline;
        StreamQualityTier? @override;

        lock (_lock)
        {
            // Old and new tiers are merged inside the same lock as the mutation, so no other
            // change can slip between them.
            oldTier = MergeLocked(_baseline, _override);
            mutate();
            baseline = _baseline;
            @override = _override;
            newTier = MergeLocked(baseline, @override);
        }

        // No log and no event when the merged tier is unchanged, e.g. setting the baseline to its
        // current value.
        if (oldTier == newTier) return;

        _logger.Information(
            "StreamQuality: {OldTier} → {NewTier} (baseline={Baseline}, override={Override}, source={Reason})",
            oldTier,
            newTier,
            baseline,
            @override?.ToString() ?? "none",
            reason);
        // The args carry values captured under the lock. By the time handlers run, another thread
        // may already have changed the controller.
        ProfileChanged?.Invoke(this, new StreamQualityChangedEventArgs(oldTier, newTier, baseline, @override, reason));
    }
}

public sealed class StreamQualityChangedEventArgs : EventArgs
{
    public StreamQualityTier OldTier { get; }
    public StreamQualityTier NewTier { get; }
    public StreamQualityTier Baseline { get; }
    public StreamQualityTier? Override { get; }
    public string Reason { get; }
    public StreamQualityProfile NewProfile => StreamQualityProfile.For(NewTier);

    public StreamQualityChangedEventArgs(
        StreamQualityTier OldTier,
        StreamQualityTier NewTier,
        StreamQualityTier Baseline,
        StreamQualityTier? Override,
        string Reason)
    {
        this.OldTier = OldTier;
        this.NewTier = NewTier;
        this.Baseline = Baseline;
        this.Override = Override;
        // A null reason is stored as an empty string.
        this.Reason = Reason ?? string.Empty;
    }
}
