using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace AlvaTo.Service.Backend;

internal static class MediaServerTargetingPolicy
{
    /// <summary>
    /// A payload with no ids at all is a broadcast and applies. With no local ids known, it applies
    /// only if it names no envelope targets. Example: only clientId set and no local ids gives
    /// true.
    /// </summary>
    public static bool ShouldApplyTargetedProctoringEvent(
        JsonElement payload,
        IReadOnlyCollection<string> knownLocalTargetIds)
    {
        var envelopeTargets = ExtractTargetClientIds(payload);
        var explicitTargets = MediaServerTargetIdReader.ExtractPayloadIdentityTargetIds(payload)
            .Concat(envelopeTargets)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (explicitTargets.Length == 0)
        {
            return true;
        }

        if (knownLocalTargetIds.Count == 0)
        {
            return envelopeTargets.Length == 0;
        }

        // Contains uses the collection's own comparison, and the set from
        // MediaServerKnownLocalTargetIdsPolicy.Resolve is ordinal.
        return explicitTargets.Any(target => knownLocalTargetIds.Contains(target));
    }

    /// <summary>
    /// With no explicit targets this applies. Explicit targets apply only when a known local id
    /// matches, so an unknown local identity rejects them.
    /// </summary>
    public static bool ShouldApplyExplicitlyTargetedEnvelope(
        JsonElement payload,
        IReadOnlyCollection<string> knownLocalTargetIds)
    {
        var envelopeTargets = ExtractExplicitTargetClientIds(payload);
        if (envelopeTargets.Length == 0)
        {
            return true;
        }

        return knownLocalTargetIds.Count != 0 &&
               envelopeTargets.Any(target => knownLocalTargetIds.Contains(target));
    }

    public static bool ShouldApplyProctoringSessionEnvelope(
        JsonElement payload,
        IReadOnlyCollection<string> knownLocalTargetIds)
    {
        if (!ShouldApplyExplicitlyTargetedEnvelope(payload, knownLocalTargetIds))
        {
            return false;
        }

        // With no local ids known, the identity check is skipped and the payload applies.
        if (knownLocalTargetIds.Count == 0)
        {
            return true;
        }

        // Identity ids, when present, must match a local id as well as passing the explicit-target
        // check.
        var identityTargets = ExtractPayloadIdentityTargetIds(payload);
        return identityTargets.Length == 0 ||
               identityTargets.Any(target => knownLocalTargetIds.Contains(target));
    }

    public static bool ShouldApplyExplicitTargetWhenLocalTargetKnown(
        JsonElement payload,
        IReadOnlyCollection<string> knownLocalTargetIds)
    {
        var envelopeTargets = ExtractExplicitTargetClientIds(payload);
        if (envelopeTargets.Length == 0)
        {
            return true;
        }

        return knownLocalTargetIds.Count != 0 &&
               envelopeTargets.Any(target => knownLocalTargetIds.Contains(target));
    }

    /// <summary>
    /// Any clientId, studentId or peerId at either level makes the request targeted. Targeted
    /// requests need a matching local id.
    /// </summary>
    public static bool ShouldApplyTargetedStreamQualityRequest(
        JsonElement payload,
        IReadOnlyCollection<string> knownLocalTargetIds)
    {
        var explicitTargets = MediaServerTargetIdReader.ExtractStreamQualityTargetIds(payload);
        if (explicitTargets.Length == 0)
        {
            return true;
        }

        return knownLocalTargetIds.Count != 0 &&
               explicitTargets.Any(target => knownLocalTargetIds.Contains(target, StringComparer.Ordinal));
    }

    public static string[] ExtractTargetClientIds(JsonElement payload)
    {
        return MediaServerTargetIdReader.ExtractTargetClientIds(payload);
    }

    public static string[] ExtractExplicitTargetClientIds(JsonElement payload)
    {
        return MediaServerTargetIdReader.ExtractExplicitTargetClientIds(payload);
    }

    public static string[] ExtractPayloadIdentityTargetIds(JsonElement payload)
    {
        return MediaServerTargetIdReader.ExtractPayloadIdentityTargetIds(payload);
    }

    public static string[] ExtractMonitorTargetIds(JsonElement payload)
    {
        return MediaServerTargetIdReader.ExtractMonitorTargetIds(payload);
    }
}
