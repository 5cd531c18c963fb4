/*
 * Keeps the stream quality baseline in step with the policy mode. Attach subscribes to the policy
 * engine's Changed event and at once applies the current mode. After that, each change whose
 * RuleId is "mode" maps the new mode to a tier and passes it to SetBaseline. Detach unsubscribes.
 * Dispose marks the bridge disposed and detaches, after which Attach throws.
 */
using AlvaTo.Common.Media;
using AlvaTo.Service.Policy;
using Serilog;

namespace AlvaTo.Service.Media;

public sealed class PolicyStreamQualityBridge : IDisposable
{
    private readonly PolicyEngine _policy;
    private readonly StreamQualityController _quality;
    private readonly ILogger _logger;
    private EventHandler<PolicyChangedEventArgs>? _handler;
    private bool _disposed;

    public PolicyStreamQualityBridge(PolicyEngine policy, StreamQualityController quality, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(quality);
        ArgumentNullException.ThrowIfNull(logger);
        _policy = policy;
        _quality = quality;
        _logger = logger.ForContext<PolicyStreamQualityBridge>();
    }

    public void Attach()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // While subscribed, a second Attach does nothing, so the handler is never added twice.
        if (_handler is not null) return;
        _handler = OnPolicyChanged;
        _policy.Changed += _handler;
        // Initial sync, so the baseline matches the mode even if no change event ever arrives.
        ApplyFromMode(_policy.Mode, "policy.initialSync");
    }

    public void Detach()
    {
        if (_handler is null) return;
        _policy.Changed -= _handler;
        _handler = null;
    }

    private void OnPolicyChanged(object? sender, PolicyChangedEventArgs e)
    {
        // Ordinal comparison, so only the exact rule id "mode" moves the baseline; all other rule
        // changes are ignored.
        if (!string.Equals(e.RuleId, "mode", StringComparison.Ordinal)) return;
        ApplyFromMode(e.NewMode, $"policy.changed:{e.Kind}:{e.RuleId}");
    }

    private void ApplyFromMode(PolicyMode mode, string reason)
    {
        // Proctoring maps to Max; FocusTime and any other mode map to Normal.
        var tier = mode switch
        {
            PolicyMode.FocusTime => StreamQualityTier.Normal,
            PolicyMode.Proctoring => StreamQualityTier.Max,
            _ => StreamQualityTier.Normal,
        };
        _logger.Debug("PolicyStreamQualityBridge: mode={Mode} → baseline={Tier}", mode, tier);
        _quality.SetBaseline(tier, reason);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Detach();
    }
}
