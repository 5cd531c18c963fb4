using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AlvaTo.Common.Text;

namespace AlvaTo.Service.Backend;

internal static class MediaServerTargetIdReader
{
    /// <summary>
    /// These are the explicit targets plus studentId, where studentId is read from params if params
    /// has it.
    /// </summary>
    public static string[] ExtractTargetClientIds(JsonElement payload)
    {
        return TargetClientIdNormalizer.NormalizeMany(
            ExtractExplicitTargetClientIds(payload)
                .Append(MediaServerPayloadSourcePolicy.TryGetString(payload, "studentId")));
    }

    /// <summary>
    /// Unlike MediaServerPayloadSourcePolicy, this reads both top level and params and merges them
    /// rather than picking one level.
    /// </summary>
    public static string[] ExtractExplicitTargetClientIds(JsonElement payload)
    {
        var directTargets = ExtractExplicitTargetClientIdsFromElement(payload);
        var paramsPayload = JsonPayloadFieldReader.TryGetObject(payload, "params");
        var paramsTargets = paramsPayload.HasValue
            ? ExtractExplicitTargetClientIdsFromElement(paramsPayload.Value)
            : Array.Empty<string>();

        return TargetClientIdNormalizer.NormalizeMany(directTargets.Concat(paramsTargets));
    }

    /// <summary>
    /// There are six field names, four arrays and two single strings. Absent single strings are
    /// appended as null.
    /// </summary>
    private static IEnumerable<string> ExtractExplicitTargetClientIdsFromElement(JsonElement payload)
    {
        return JsonPayloadFieldReader.TryGetStringArray(payload, "targetClientIds")
            .Concat(JsonPayloadFieldReader.TryGetStringArray(payload, "targetClients"))
            .Concat(JsonPayloadFieldReader.TryGetStringArray(payload, "targetStudentIds"))
            .Concat(JsonPayloadFieldReader.TryGetStringArray(payload, "targetStudents"))
            .Append(JsonPayloadFieldReader.TryGetString(payload, "targetClientId"))
            .Append(JsonPayloadFieldReader.TryGetString(payload, "targetStudentId"));
    }

    /// <summary>
    /// These are the payload's own identity, clientId and studentId, not its explicit target lists.
    /// </summary>
    public static string[] ExtractPayloadIdentityTargetIds(JsonElement payload)
    {
        return TargetClientIdNormalizer.NormalizeMany(new[]
        {
            MediaServerPayloadSourcePolicy.TryGetString(payload, "clientId"),
            MediaServerPayloadSourcePolicy.TryGetString(payload, "studentId")
        });
    }

    /// <summary>
    /// This is the widest id set, adding clientId, studentId and peerId from both levels. Any one
    /// of them makes a quality request targeted.
    /// </summary>
    public static string[] ExtractStreamQualityTargetIds(JsonElement payload)
    {
        // Without a params object this falls back to the payload itself, so the "params" reads
        // repeat the top-level ones.
        var paramsPayload = JsonPayloadFieldReader.TryGetObject(payload, "params") ?? payload;
        return TargetClientIdNormalizer.NormalizeMany(
            ExtractTargetClientIds(payload)
                .Concat(ExtractTargetClientIds(paramsPayload))
                .Append(JsonPayloadFieldReader.TryGetString(payload, "clientId"))
                .Append(JsonPayloadFieldReader.TryGetString(payload, "studentId"))
                .Append(JsonPayloadFieldReader.TryGetString(payload, "peerId"))
                .Append(JsonPayloadFieldReader.TryGetString(paramsPayload, "clientId"))
                .Append(JsonPayloadFieldReader.TryGetString(paramsPayload, "studentId"))
                .Append(JsonPayloadFieldReader.TryGetString(paramsPayload, "peerId")));
    }

    /// <summary>
    /// Adds clientId and peerId to the targets. peerId is included here but not in the identity
    /// ids.
    /// </summary>
    public static string[] ExtractMonitorTargetIds(JsonElement payload)
    {
        return TargetClientIdNormalizer.NormalizeMany(
            ExtractTargetClientIds(payload)
                .Append(MediaServerPayloadSourcePolicy.TryGetString(payload, "clientId"))
                .Append(MediaServerPayloadSourcePolicy.TryGetString(payload, "peerId")));
    }
}
