/*
 * Turns a teacher-message payload into a ProctoringTeacherMessagePayload. Every text field is read
 * untrimmed and passed through CompactText.Normalize with MaxTextFieldLength as the limit. Only
 * presetText is required. A null message id, preset id or sent-at value gets a fixed fallback, so
 * callers see non-null strings everywhere except SessionId.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using AlvaTo.Common.Text;

namespace AlvaTo.Service.Backend;

internal static class ProctoringTeacherMessagePayloadPolicy
{
    /// <summary>
    /// This limit applies to all five text fields, including the session id.
    /// </summary>
    public const int MaxTextFieldLength = 500;

    private const string FallbackMessageId = "inline-teacher-message";
    private const string FallbackPresetId = "inline";
    private const string FallbackSentAt = "unspecified";

    public static bool TryResolve(
        JsonElement payload,
        [NotNullWhen(true)] out ProctoringTeacherMessagePayload? resolved)
    {
        var sessionId = CompactText.Normalize(
            MediaServerPayloadSourcePolicy.TryGetString(payload, "sessionId", trim: false),
            MaxTextFieldLength);
        var messageId = CompactText.Normalize(
            MediaServerPayloadSourcePolicy.TryGetString(payload, "messageId", trim: false),
            MaxTextFieldLength);
        var presetId = CompactText.Normalize(
            MediaServerPayloadSourcePolicy.TryGetString(payload, "presetId", trim: false),
            MaxTextFieldLength);
        var presetText = CompactText.Normalize(
            MediaServerPayloadSourcePolicy.TryGetString(payload, "presetText", trim: false),
            MaxTextFieldLength);
        var sentAt = CompactText.Normalize(
            MediaServerPayloadSourcePolicy.TryGetString(payload, "sentAt", trim: false),
            MaxTextFieldLength);

        // A null presetText fails resolution, leaving resolved null whatever the other fields
        // hold.
        if (presetText is null)
        {
            resolved = null;
            return false;
        }

        // Each field that normalizes to null takes its fallback; for example, a null messageId
        // becomes "inline-teacher-message" and a null sentAt becomes "unspecified".
        resolved = new ProctoringTeacherMessagePayload(
            SessionId: sessionId,
            MessageId: messageId ?? FallbackMessageId,
            PresetId: presetId ?? FallbackPresetId,
            PresetText: presetText,
            SentAt: sentAt ?? FallbackSentAt);
        return true;
    }
}
