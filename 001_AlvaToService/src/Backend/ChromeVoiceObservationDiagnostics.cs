/*
 * Immutable record of twelve 64-bit counters tallying voice observations by outcome, from
 * rejections through reports and cooldown suppression.
 */
namespace AlvaTo.Service.Backend;

public sealed record ChromeVoiceObservationDiagnostics(
    long Observations,
    long Invalid,
    long Stale,
    long Duplicate,
    long GapResets,
    long Calibrating,
    long BelowThreshold,
    long BandRejected,
    long QualifiedSamples,
    long VoiceReports,
    long ConversationReports,
    long CooldownSuppressed);
