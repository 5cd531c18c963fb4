/*
 * Extracts the session id from a consent-confirmed proctoring message and returns null for
 * anything else. That includes blank input, input over 4096 characters, malformed JSON, a
 * non-object root, the wrong type or action, a missing payload, or a payload that
 * CheckinConsentConfirmation.Read rejects.
 */
using System.Text.Json;

namespace AlvaTo.Common.Checkin;

public static class ProctoringConsentMessage
{
    public static string? ReadSessionId(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > 4096)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || Read(root, "type") != "ALVATO_PROCTORING"
                || Read(root, "action") != "CONSENT_CONFIRMED"
                || !root.TryGetProperty("payload", out var payload))
            {
                return null;
            }

            return CheckinConsentConfirmation.Read(payload)?.SessionId;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for a missing or non-string property, so the equality checks above fail instead
    /// of throwing.
    /// </summary>
    private static string? Read(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty(name, out var item)
            || item.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return item.GetString();
    }
}
