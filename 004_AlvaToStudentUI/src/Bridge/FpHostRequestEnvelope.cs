/*
 * Parses incoming JSON into a kind/id/method/params request envelope and decides whether to accept
 * it. Resolve deserializes the text, then requires kind to be exactly "req" and id and method to
 * be non-empty. A rejected request yields a resolution holding an error with an id, a code and a
 * message. An accepted one holds the envelope and no error, and Accepted is true exactly when
 * Request is set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlvaTo.Student.UI.Bridge;

internal sealed record FpHostRequestEnvelope(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("params")] JsonElement? Params);

internal sealed record FpHostRequestEnvelopeError(
    string Id,
    string Code,
    string Message);

internal sealed record FpHostRequestEnvelopeResolution(
    FpHostRequestEnvelope? Request,
    FpHostRequestEnvelopeError? Error)
{
    public bool Accepted => Request is not null;
}

internal static class FpHostRequestEnvelopePolicy
{
    private const string BadRequestMessage = "Missing kind/id/method or kind != 'req'.";

    public static FpHostRequestEnvelopeResolution Resolve(string incomingJson)
    {
        FpHostRequestEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<FpHostRequestEnvelope>(incomingJson);
        }
        catch (JsonException ex)
        {
            // No id can be read from unparseable JSON, so the error carries "?" together with the
            // parser's own message.
            return Reject("?", "bad_json", ex.Message);
        }

        // Deserialize returns null for the JSON literal null, so that case is caught here. The
        // kind check is ordinal, so "REQ" or "Req" is rejected.
        if (envelope is null ||
            string.IsNullOrEmpty(envelope.Id) ||
            string.IsNullOrEmpty(envelope.Method) ||
            !string.Equals(envelope.Kind, "req", StringComparison.Ordinal))
        {
            // The parsed id is echoed even when only kind or method is wrong. A missing id becomes
            // "?", but an empty-string id stays "".
            return Reject(envelope?.Id ?? "?", "bad_request", BadRequestMessage);
        }

        return new FpHostRequestEnvelopeResolution(envelope, null);
    }

    private static FpHostRequestEnvelopeResolution Reject(string id, string code, string message)
    {
        return new FpHostRequestEnvelopeResolution(
            null,
            new FpHostRequestEnvelopeError(id, code, message));
    }
}
