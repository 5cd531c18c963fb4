using System.Text.Json;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Reads MediaServer payload fields. `params` is preferred when it holds the
/// requested field; otherwise the top-level payload is read.
/// </summary>
internal static class MediaServerPayloadSourcePolicy
{
    public static string? TryGetString(JsonElement payload, string name, bool trim = false)
        => TryGetParameters(payload, name) is { } parameters
            ? JsonPayloadFieldReader.TryGetString(parameters, name, trim)
            : JsonPayloadFieldReader.TryGetString(payload, name, trim);

    public static int? TryGetInt32(JsonElement payload, string name)
        => TryGetParameters(payload, name) is { } parameters
            ? JsonPayloadFieldReader.TryGetInt32(parameters, name)
            : JsonPayloadFieldReader.TryGetInt32(payload, name);

    public static long? TryGetInt64(JsonElement payload, string name)
        => TryGetParameters(payload, name) is { } parameters
            ? JsonPayloadFieldReader.TryGetInt64(parameters, name)
            : JsonPayloadFieldReader.TryGetInt64(payload, name);

    /// <summary>
    /// Params is chosen if it holds any one of the names. A name present only at top level is then
    /// not read, even though it exists there.
    /// </summary>
    public static bool? TryGetBoolean(JsonElement payload, params string[] names)
        => TryGetParameters(payload, names) is { } parameters
            ? JsonPayloadFieldReader.TryGetBoolean(parameters, names)
            : JsonPayloadFieldReader.TryGetBoolean(payload, names);

    public static string[] TryGetStringArray(JsonElement payload, string name)
        => TryGetParameters(payload, name) is { } parameters
            ? JsonPayloadFieldReader.TryGetStringArray(parameters, name)
            : JsonPayloadFieldReader.TryGetStringArray(payload, name);

    /// <summary>
    /// When ownedDocument is non-null, value belongs to it. Keep that document alive while value is
    /// used, then dispose it.
    /// </summary>
    public static bool TryGetObjectOrJsonEncodedObject(JsonElement payload, string name, out JsonElement value, out JsonDocument? ownedDocument)
        => TryGetParameters(payload, name) is { } parameters
            ? JsonPayloadFieldReader.TryGetObjectOrJsonEncodedObject(parameters, name, out value, out ownedDocument)
            : JsonPayloadFieldReader.TryGetObjectOrJsonEncodedObject(payload, name, out value, out ownedDocument);

    /// <summary>
    /// Params is used only when it contains at least one requested name, otherwise reading falls
    /// back to top level. When both levels hold the field, the params value wins and the top-level
    /// one is ignored.
    /// </summary>
    private static JsonElement? TryGetParameters(JsonElement payload, params string[] names)
    {
        var parameters = JsonPayloadFieldReader.TryGetObject(payload, "params");
        return parameters.HasValue && JsonPayloadFieldReader.HasAnyProperty(parameters.Value, names)
            ? parameters.Value
            : null;
    }
}
