using AlvaTo.Common.Bridge;

namespace AlvaTo.Service.BehaviorEngine;

/// <summary>
/// Answers whether a consent-sensitive pipeline may run, from the current consent (e.g.
/// <c>MutableConsentProvider.AsProvider()</c>). No consent yet means not allowed.
/// </summary>
public sealed class ConsentGate
{
    private readonly Func<Consent?> _consent;

    public ConsentGate(Func<Consent?> consent)
    {
        ArgumentNullException.ThrowIfNull(consent);
        _consent = consent;
    }

    /// <summary>True when the current consent allows microphone analysis.</summary>
    public bool IsMicAnalysisAllowed => _consent()?.MicAnalysis == true;
}
