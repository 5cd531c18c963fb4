/*
 * Builds a log-friendly description of a JSON payload. It records each requested field's JSON
 * kind, or Missing, without copying any values.
 */
using System.Text.Json;

namespace AlvaTo.Student.UI.Tray;

internal readonly record struct ProctoringPayloadLogField(string Name, string PropertyName);

internal static class ProctoringPayloadLogShape
{
    public static object Describe(JsonElement payload, params ProctoringPayloadLogField[] fields)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            // A non-object root is reported on its own, for example Root = Array, with no field
            // list.
            return new
            {
                Root = payload.ValueKind.ToString(),
            };
        }

        var described = new object[fields.Length];
        for (var i = 0; i < fields.Length; i++)
        {
            var field = fields[i];
            // Name is the label shown in the log, and PropertyName is the key looked up with the
            // case-insensitive fallback. For example, {state: 5} gives Kind Number.
            described[i] = new
            {
                field.Name,
                Kind = GetPropertyKind(payload, field.PropertyName),
            };
        }

        return new
        {
            Root = payload.ValueKind.ToString(),
            Fields = described,
        };
    }

    private static string GetPropertyKind(JsonElement payload, string propertyName)
    {
        return ProctoringPayloadJson.TryGetProperty(payload, propertyName, out var value)
            ? value.ValueKind.ToString()
            : "Missing";
    }
}
