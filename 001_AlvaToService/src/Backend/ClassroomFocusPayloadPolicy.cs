/*
 * Turns a classroom focus start or end payload into policy fields: start marks the class active in
 * FocusTime mode, end marks it inactive in Idle mode, and both take teacherId from the payload.
 */
using System.Text.Json;
using AlvaTo.Service.Policy;

namespace AlvaTo.Service.Backend;

internal sealed record ClassroomFocusPayloadFields(
    string? TeacherId,
    bool ClassActive,
    PolicyMode Mode,
    string Reason);

internal static class ClassroomFocusPayloadPolicy
{
    /// <summary>
    /// Fixed reason tags put in the Reason field so the two outcomes can be told apart.
    /// </summary>
    private const string StartedReason = "classroom:focus-started";
    private const string EndedReason = "classroom:focus-ended";

    public static ClassroomFocusPayloadFields ResolveStarted(JsonElement payload)
        => new(
            MediaServerPayloadSourcePolicy.TryGetString(payload, "teacherId", false),
            ClassActive: true,
            PolicyMode.FocusTime,
            StartedReason);

    public static ClassroomFocusPayloadFields ResolveEnded(JsonElement payload)
        => new(
            MediaServerPayloadSourcePolicy.TryGetString(payload, "teacherId", false),
            ClassActive: false,
            PolicyMode.Idle,
            EndedReason);
}
