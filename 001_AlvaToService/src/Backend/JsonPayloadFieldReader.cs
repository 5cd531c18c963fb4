using System.Globalization;
using System.Text.Json;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Reads single fields of one JSON object level. A name is matched exactly first, then by the
/// first case-insensitive match. A payload that is not an object, a missing field or a field of
/// another kind reads as absent (null, false or an empty array); nothing here throws.
/// </summary>
internal static class JsonPayloadFieldReader
{
    /// <summary>
    /// True when the object carries at least one of the names, whatever the value's kind.
    /// </summary>
    public static bool HasAnyProperty(JsonElement payload, params string[] names)
        => names.Any(name => TryGetProperty(payload, name, out _));

    /// <summary>
    /// The first of the names holding a JSON true or false. Strings such as "true" do not count.
    /// </summary>
    public static bool? TryGetBoolean(JsonElement payload, params string[] names)
    {
        foreach (var name in names)
        {
            if (TryGetProperty(payload, name, out var value) &&
                value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return value.GetBoolean();
            }
        }

        return null;
    }

    /// <summary>
    /// A JSON number that fits in 32 bits. Fractions and numeric strings read as absent.
    /// </summary>
    public static int? TryGetInt32(JsonElement payload, string name)
        => TryGetProperty(payload, name, out var value) &&
           value.ValueKind == JsonValueKind.Number &&
           value.TryGetInt32(out var number)
            ? number
            : null;

    /// <summary>
    /// A JSON number that fits in 64 bits. Fractions and numeric strings read as absent.
    /// </summary>
    public static long? TryGetInt64(JsonElement payload, string name)
        => TryGetProperty(payload, name, out var value) &&
           value.ValueKind == JsonValueKind.Number &&
           value.TryGetInt64(out var number)
            ? number
            : null;

    /// <summary>
    /// The field when it is a JSON object.
    /// </summary>
    public static JsonElement? TryGetObject(JsonElement payload, string name)
        => TryGetProperty(payload, name, out var value) && value.ValueKind == JsonValueKind.Object
            ? value
            : null;

    /// <summary>
    /// Accepts the field as an object or as a string holding a JSON object. In the second case the
    /// parsed document is returned in <paramref name="ownedDocument"/>; the caller keeps it alive
    /// while <paramref name="value"/> is used and then disposes it.
    /// </summary>
    public static bool TryGetObjectOrJsonEncodedObject(
        JsonElement payload,
        string name,
        out JsonElement value,
        out JsonDocument? ownedDocument)
    {
        ownedDocument = null;
        if (!TryGetProperty(payload, name, out value))
        {
            return false;
        }

        if (value.ValueKind == JsonValueKind.Object)
        {
            return true;
        }

        if (value.ValueKind == JsonValueKind.String &&
            value.GetString() is { } text &&
            text.TrimStart().StartsWith('{'))
        {
            try
            {
                var document = JsonDocument.Parse(text);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    ownedDocument = document;
                    value = document.RootElement;
                    return true;
                }

                document.Dispose();
            }
            catch (JsonException)
            {
                // An unparsable string counts as absent.
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// A string, number or boolean as text: numbers keep their JSON spelling and booleans read as
    /// "true" or "false".
    /// </summary>
    public static string? TryGetScalarString(JsonElement payload, string name)
    {
        if (!TryGetProperty(payload, name, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => bool.TrueString.ToLower(CultureInfo.InvariantCulture),
            JsonValueKind.False => bool.FalseString.ToLower(CultureInfo.InvariantCulture),
            _ => null,
        };
    }

    /// <summary>
    /// The field when it is a JSON string, trimmed when <paramref name="trim"/> is set.
    /// </summary>
    public static string? TryGetString(JsonElement payload, string name, bool trim = false)
    {
        if (!TryGetProperty(payload, name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var text = value.GetString();
        return trim ? text?.Trim() : text;
    }

    /// <summary>
    /// The string items of an array field, skipping other kinds. A single string reads as a
    /// one-item array.
    /// </summary>
    public static string[] TryGetStringArray(JsonElement payload, string name)
    {
        if (!TryGetProperty(payload, name, out var value))
        {
            return [];
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => [value.GetString()!],
            JsonValueKind.Array => value.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString()!)
                .ToArray(),
            _ => [],
        };
    }

    private static bool TryGetProperty(JsonElement payload, string name, out JsonElement value)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }

        if (payload.TryGetProperty(name, out value))
        {
            return true;
        }

        foreach (var property in payload.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
