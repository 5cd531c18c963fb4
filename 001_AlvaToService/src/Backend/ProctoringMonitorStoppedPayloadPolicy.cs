/*
 * Builds the arguments for a monitor-stopped event from its JSON payload. Unlike the started case,
 * no stream list is read, and a session id supplied by the caller wins over the payload's.
 */
using System.Text.Json;

namespace AlvaTo.Service.Backend;

internal static class ProctoringMonitorStoppedPayloadPolicy
{
    private const string ProctoringMonitorStoppedEvent = "proctoring:monitor-stopped";

    public static MonitorStoppedEventArgs Resolve(
        string eventName,
        JsonElement payload,
        string? claimedSessionId = null)
    {
        return new MonitorStoppedEventArgs(
            eventName,
            MediaServerPayloadSourcePolicy.TryGetString(payload, "clientId"),
            ProctoringTeacherIdentityPayloadPolicy.Resolve(payload),
            MediaServerPayloadSourcePolicy.TryGetString(payload, "roomId"),
            MediaServerPayloadSourcePolicy.TryGetString(payload, "peerId"),
            ResolveTargetClientIds(eventName, payload),
            claimedSessionId ?? MediaServerPayloadSourcePolicy.TryGetString(payload, "sessionId"));
    }

    private static string[] ResolveTargetClientIds(string eventName, JsonElement payload)
    {
        // The monitor-stopped name, matched exactly and case-sensitively, selects monitor target
        // ids, and any other name uses generic client-id extraction.
        return string.Equals(eventName, ProctoringMonitorStoppedEvent, StringComparison.Ordinal)
            ? MediaServerTargetingPolicy.ExtractMonitorTargetIds(payload)
            : MediaServerTargetingPolicy.ExtractTargetClientIds(payload);
    }
}
