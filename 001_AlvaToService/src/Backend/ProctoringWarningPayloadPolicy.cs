/*
 * Turns a warning JSON payload into a ProctoringWarningPayload. It succeeds only when a message
 * can be read and normalized within the length limit. Session, client and teacher identity are
 * filled with whatever they resolve to, so any of them may be null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using AlvaTo.Common.Text;

namespace AlvaTo.Service.Backend;

internal static class ProctoringWarningPayloadPolicy
{
    public const int MaxTextFieldLength = 500;

    public static bool TryResolve(
        JsonElement payload,
        [NotNullWhen(true)] out ProctoringWarningPayload? resolved)
    {
        var message = CompactText.Normalize(
            MediaServerPayloadSourcePolicy.TryGetString(payload, "message", false),
            MaxTextFieldLength);
        // A missing or unusable message is the only failure path; the identity fields never
        // prevent success.
        if (message is null)
        {
            resolved = null;
            return false;
        }

        resolved = new ProctoringWarningPayload(
            MediaServerPayloadSourcePolicy.TryGetString(payload, "sessionId", true),
            MediaServerPayloadSourcePolicy.TryGetString(payload, "clientId", false),
            ProctoringTeacherIdentityPayloadPolicy.Resolve(payload),
            message);
        return true;
    }
}

internal sealed record ProctoringWarningPayload(
    string? SessionId,
    string? ClientId,
    string? TeacherId,
    string Message);
