/*
 * Builds an anonymous object for structured logging that describes a JSON payload's shape without
 * copying any of its values. For an object it records the kind, the number of properties and the
 * value kind of each requested field. A non-object payload yields only its kind. Field lookup
 * tries the exact name first, then a case-insensitive scan, and reports "Missing" when neither
 * finds it.
 */
using System.Text.Json;

namespace AlvaTo.Common.Diagnostics;

/// <summary>
/// Name is the label written to the log, and PropertyName is the JSON key looked up in the payload.
/// </summary>
public readonly record struct JsonPayloadLogField(string Name, string PropertyName);

public static class JsonPayloadLogShape
{
    public static object Describe(JsonElement payload, params JsonPayloadLogField[] fields)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return new { PayloadKind = payload.ValueKind.ToString() };
        }

        var describedFields = new object[fields.Length];
        for (var index = 0; index < fields.Length; index++)
        {
            var field = fields[index];
            describedFields[index] = new
            {
                Name = field.Name,
                Kind = GetPropertyKind(payload, field.PropertyName),
            };
        }

        return new
        {
            PayloadKind = payload.ValueKind.ToString(),
            FieldCount = CountObjectFields(payload),
            Fields = describedFields,
        };
    }

    private static int CountObjectFields(JsonElement payload)
    {
        var count = 0;
        // Every enumerated property is counted, including repeated keys, so {"a":1,"a":2} gives 2.
        foreach (var _ in payload.EnumerateObject()) count++;
        return count;
    }

    private static string GetPropertyKind(JsonElement payload, string propertyName)
    {
        if (payload.TryGetProperty(propertyName, out var property)) return property.ValueKind.ToString();

        // Fallback for casing differences: a request for "sessionId" against a key "SessionID"
        // fails the exact lookup but matches here. The first case-insensitive match wins.
        foreach (var candidate in payload.EnumerateObject())
        {
            if (string.Equals(candidate.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                return candidate.Value.ValueKind.ToString();
            }
        }

        return "Missing";
    }
}
