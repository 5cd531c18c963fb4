/*
 * Builds the arguments for a monitor-started event from its JSON payload, passing the requested
 * streams through the media control policy and keeping both the filtered and the raw lists. A
 * session id supplied by the caller takes precedence over the payload's sessionId.
 */
using System.Text.Json;

namespace AlvaTo.Service.Backend;

internal static class ProctoringMonitorStartedPayloadPolicy
{
    private const string ProctoringMonitorStartedEvent = "proctoring:monitor-started";

    public static MonitorStartedEventArgs Resolve(
        string eventName,
        JsonElement payload,
        ProctoringMediaControlPolicy mediaPolicy,
        string? claimedSessionId = null)
    {
        var requestedStreams = MediaServerPayloadSourcePolicy.TryGetStringArray(payload, "streams");
        var targetStreams = mediaPolicy.FilterTeacherRequestedStreams(requestedStreams);
        return new MonitorStartedEventArgs(
            eventName,
            MediaServerPayloadSourcePolicy.TryGetString(payload, "clientId"),
            ProctoringTeacherIdentityPayloadPolicy.Resolve(payload),
            MediaServerPayloadSourcePolicy.TryGetString(payload, "roomId"),
            MediaServerPayloadSourcePolicy.TryGetString(payload, "peerId"),
            targetStreams,
            requestedStreams,
            ResolveTargetClientIds(eventName, payload),
            claimedSessionId ?? MediaServerPayloadSourcePolicy.TryGetString(payload, "sessionId"));
    }

    private static string[] ResolveTargetClientIds(string eventName, JsonElement payload)
    {
        // Only an exact, case-sensitive match of the monitor-started name reads monitor target
        // ids. Every other event name, including a differently cased one, uses generic client-id
        // extraction.
        return string.Equals(eventName, ProctoringMonitorStartedEvent, StringComparison.Ordinal)
            ? MediaServerTargetingPolicy.ExtractMonitorTargetIds(payload)
            : MediaServerTargetingPolicy.ExtractTargetClientIds(payload);
    }
}
