/*
 * Parses a JSON object into a consent confirmation and returns null instead of throwing when any
 * required field is absent, has the wrong kind or is out of range. Session and client ids must be
 * non-blank strings, and the generation must be a positive 64-bit integer. Permission evidence is
 * optional and is parsed by ProctoringPermissionEvidence.Read. If that property is present but
 * unreadable, the whole payload is rejected.
 */
using System.Text.Json;

namespace AlvaTo.Common.Checkin;

/// <summary>Session-scoped check-in consent acknowledgement read from a JSON payload.</summary>
public sealed record CheckinConsentConfirmation(
    string SessionId,
    string ClientId,
    long SessionGeneration,
    ProctoringPermissionEvidence? ProctoringPermissions = null)
{
    public static CheckinConsentConfirmation? Read(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) return null;
        var sessionId = Text(payload, "sessionId");
        var clientId = Text(payload, "clientId");
        // Zero, negative values, fractions such as 1.5 and numbers beyond the long range all end
        // here, because TryGetInt64 fails for non-integers and overflow.
        if (sessionId is null || clientId is null
            || !payload.TryGetProperty("sessionGeneration", out var generation)
            || generation.ValueKind != JsonValueKind.Number
            || !generation.TryGetInt64(out var parsedGeneration)
            || parsedGeneration <= 0)
        {
            return null;
        }

        ProctoringPermissionEvidence? permissions = null;
        if (payload.TryGetProperty("proctoringPermissions", out var evidencePayload))
        {
            permissions = ProctoringPermissionEvidence.Read(evidencePayload);
            if (permissions is null) return null;
        }

        return new CheckinConsentConfirmation(sessionId, clientId, parsedGeneration, permissions);
    }

    private static string? Text(JsonElement payload, string name)
    {
        // Trimming happens before the length check, so "  abc  " yields "abc", while a
        // 300-character id yields null rather than being truncated.
        var text = payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim()
            : null;
        return string.IsNullOrWhiteSpace(text) || text.Length > 256 ? null : text;
    }
}
