using System.Text.Json;
using AlvaTo.BehaviorAnalysis;
using AlvaTo.Common.Ipc;

namespace AlvaTo.Service.BehaviorEngine;

/// <summary>
/// Reads back the params that <see cref="BehaviorStateTransitionEnvelopePolicy"/> writes for
/// <c>behavior.stateTransition</c> and <c>behavior.snapshot</c>. A field sent as null (its
/// modality was absent) reads as zero or false; the evidence still marks it unavailable.
/// </summary>
internal static class BehaviorTransitionPayloadPolicy
{
    /// <summary>
    /// False when the params are not such a payload: not an object, a state name that is not a
    /// <see cref="BehaviorState"/>, no timestamp or no snapshot.
    /// </summary>
    public static bool TryReadTransition(JsonElement parameters, out BehaviorStateTransition transition)
    {
        transition = null!;
        if (parameters.ValueKind != JsonValueKind.Object) return false;
        TransitionPayload? payload;
        try
        {
            payload = parameters.Deserialize<TransitionPayload>(RpcEnvelopeExtensions.CamelCaseOptions);
        }
        catch (JsonException)
        {
            return false;
        }

        if (payload?.Timestamp is not { } timestamp || payload.Snapshot is not { } s ||
            !Enum.TryParse(payload.From, ignoreCase: false, out BehaviorState from) || !Enum.IsDefined(from) ||
            !Enum.TryParse(payload.To, ignoreCase: false, out BehaviorState to) || !Enum.IsDefined(to))
        {
            return false;
        }

        var snapshot = new BehaviorSnapshot(
            timestamp,
            s.GazePitchDeg ?? 0d,
            s.GazeYawDeg ?? 0d,
            s.HeadPitchDeg ?? 0d,
            s.FaceCount ?? 0,
            s.InFrame ?? false,
            s.HandInWritingZone ?? false,
            s.VoiceActive ?? false,
            s.OsFocusOnApp ?? false,
            s.ObjectPhoneVisible ?? false,
            s.ObjectWatchVisible ?? false,
            s.KeystrokesInLast200ms ?? 0,
            s.FaceHidden ?? false,
            s.FacePartial ?? false,
            s.ObjectEarbudVisible ?? false,
            s.ObjectPaperVisible ?? false,
            s.SuspiciousHotkeyObserved ?? false)
        {
            Evidence = s.Evidence,
        };
        transition = new BehaviorStateTransition(from, to, timestamp, snapshot);
        return true;
    }

    private sealed record TransitionPayload(string? From, string? To, DateTimeOffset? Timestamp, SnapshotPayload? Snapshot);

    private sealed record SnapshotPayload(
        double? GazePitchDeg,
        double? GazeYawDeg,
        double? HeadPitchDeg,
        int? FaceCount,
        bool? InFrame,
        bool? HandInWritingZone,
        bool? VoiceActive,
        bool? OsFocusOnApp,
        bool? ObjectPhoneVisible,
        bool? ObjectWatchVisible,
        int? KeystrokesInLast200ms,
        bool? FaceHidden,
        bool? FacePartial,
        bool? ObjectEarbudVisible,
        bool? ObjectPaperVisible,
        bool? SuspiciousHotkeyObserved,
        BehaviorEvidence? Evidence);
}
