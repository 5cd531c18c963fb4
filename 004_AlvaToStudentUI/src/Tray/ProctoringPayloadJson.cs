using System.Text.Json;

namespace AlvaTo.Student.UI.Tray;

/// <summary>
/// Proctoring event payloads may arrive with host/backend case preserved. Match exact property
/// names first for hot paths, then fall back to ordinal-insensitive matching for compatibility.
/// </summary>
internal static class ProctoringPayloadJson
{
    public static bool TryGetProperty(
        JsonElement payload,
        string propertyName,
        out JsonElement value)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }

        // The exact-case lookup runs first, so a name that matches exactly wins over other entries
        // that differ only in case.
        if (payload.TryGetProperty(propertyName, out value))
        {
            return true;
        }

        // On a case-insensitive match the first property in document order is taken; later
        // duplicates are ignored.
        foreach (var property in payload.EnumerateObject())
        {
            if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            value = property.Value;
            return true;
        }

        value = default;
        return false;
    }
}
