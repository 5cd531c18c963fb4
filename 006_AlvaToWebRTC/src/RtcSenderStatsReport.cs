using System.Collections.Generic;

namespace AlvaTo.WebRTC;

/// <summary>
/// One outbound-video report from the native getStats bridge.
/// Missing native fields remain null.
/// </summary>
public sealed record RtcOutboundVideoStats(
    long? BytesSent,
    long? PacketsSent,
    long? FramesEncoded,
    long? Width,
    long? Height,
    double? FramesPerSecond,
    string? QualityLimitationReason,
    long? NackCount,
    long? PliCount,
    long? FirCount);

/// <summary>
/// Frame-queue and encoder counters from the native encoder.
/// </summary>
public sealed record RtcEncoderStats(
    long? QueueSize,
    long? Pushed,
    long? Popped,
    long? Dropped,
    long? PopMiss,
    long? EncodeOk,
    long? EncodeError,
    long? MaxAgeMs,
    long? WaitingForKeyframeCount,
    long? RecoveryRequests);

/// <summary>
/// Sender statistics: status, outbound-video reports, encoder counters and ICE route.
/// </summary>
public sealed record RtcSenderStatsReport(
    RtcSenderStatsStatus Status,
    IReadOnlyList<RtcOutboundVideoStats> Video,
    RtcEncoderStats? Encoder = null,
    RtcStatsIceRoute? IceRoute = null);
