/*
 * Reads seven string fields from a seat-claimed JSON payload through
 * MediaServerPayloadSourcePolicy.TryGetString and packs them with the caller's reason into one
 * record. Only sessionId passes the extra true argument. Any field the helper does not return
 * stays null in the record.
 */
using System.Text.Json;

namespace AlvaTo.Service.Backend;

internal static class ProctoringSeatClaimedPayloadPolicy
{
    public static ProctoringSeatClaimedPayloadFields Resolve(
        JsonElement payload,
        string reason) => new(
            MediaServerPayloadSourcePolicy.TryGetString(payload, "sessionId", true),
            MediaServerPayloadSourcePolicy.TryGetString(payload, "groupId"),
            MediaServerPayloadSourcePolicy.TryGetString(payload, "studentId"),
            MediaServerPayloadSourcePolicy.TryGetString(payload, "clientId"),
            MediaServerPayloadSourcePolicy.TryGetString(payload, "seatId"),
            MediaServerPayloadSourcePolicy.TryGetString(payload, "previousSeatId"),
            MediaServerPayloadSourcePolicy.TryGetString(payload, "actorRole"),
            reason);
}

internal sealed record ProctoringSeatClaimedPayloadFields(
    string? SessionId,
    string? GroupId,
    string? StudentId,
    string? ClientId,
    string? SeatId,
    string? PreviousSeatId,
    string? ActorRole,
    string Reason);
