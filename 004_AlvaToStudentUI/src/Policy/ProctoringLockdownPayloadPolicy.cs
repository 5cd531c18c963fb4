/*
 * Reads loosely typed IPC payloads to decide whether strict proctoring is on and whether the
 * screen is locked, returning null when nothing usable is found. Property lookup tries an exact
 * name, then a case-insensitive scan. Booleans accept JSON true/false, "true"/"false" strings, and
 * 0 or 1 as numbers or numeric strings. For strictness, several locations are tried in a fixed
 * order and the first one that parses wins.
 */
using System.Text.Json;

namespace AlvaTo.Student.UI.Policy;

internal static class ProctoringLockdownPayloadPolicy
{
    public static bool? TryExtractStrict(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The order is strict, strictProctoring, capabilities.strictProctoring, newMode, then
        // mode. A key whose value does not parse is skipped, so {"strict":"yes","mode":"Idle"}
        // yields false from mode.
        if (TryReadBool(payload, "strict", out var direct))
        {
            return direct;
        }

        if (TryReadBool(payload, "strictProctoring", out var wrapped))
        {
            return wrapped;
        }

        if (TryGetProperty(payload, "capabilities", out var caps)
            && caps.ValueKind == JsonValueKind.Object
            && TryReadBool(caps, "strictProctoring", out var nested))
        {
            return nested;
        }

        if (TryReadStrictFromMode(payload, "newMode", out var newModeStrict))
        {
            return newModeStrict;
        }

        if (TryReadStrictFromMode(payload, "mode", out var modeStrict))
        {
            return modeStrict;
        }

        return null;
    }

    public static bool? TryExtractScreenLock(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The first of the three names that parses decides; e.g. {"locked":2,"screenLocked":"1"}
        // returns true because 2 is rejected.
        return TryReadAnyBool(payload, out var locked, "locked", "screenLocked", "isScreenLocked")
            ? locked
            : null;
    }

    private static bool TryReadAnyBool(JsonElement obj, out bool value, params string[] names)
    {
        foreach (var name in names)
        {
            if (TryReadBool(obj, name, out value))
            {
                return true;
            }
        }

        value = false;
        return false;
    }

    /// <summary>
    /// Only the modes Proctoring (strict) and Idle or FocusTime (not strict) are understood, in any
    /// letter case. Any other string, or a non-string, returns false so the caller tries the next
    /// source.
    /// </summary>
    private static bool TryReadStrictFromMode(JsonElement obj, string name, out bool strict)
    {
        strict = false;
        if (!TryGetProperty(obj, name, out var v) || v.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var mode = v.GetString();
        if (string.Equals(mode, "Proctoring", StringComparison.OrdinalIgnoreCase))
        {
            strict = true;
            return true;
        }

        if (string.Equals(mode, "Idle", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mode, "FocusTime", StringComparison.OrdinalIgnoreCase))
        {
            strict = false;
            return true;
        }

        return false;
    }

    private static bool TryReadBool(JsonElement obj, string name, out bool value)
    {
        if (!TryGetProperty(obj, name, out var v))
        {
            value = false;
            return false;
        }

        if (v.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            value = v.GetBoolean();
            return true;
        }

        // bool.TryParse accepts true or false in any letter case. A string such as "1" fails here
        // and is handled by the numeric-string branch below.
        if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out value))
        {
            return true;
        }

        // Numbers other than exactly 0 or 1, such as 2 or 1.5, are not treated as booleans.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && n is 0 or 1)
        {
            value = n == 1;
            return true;
        }

        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out n) && n is 0 or 1)
        {
            value = n == 1;
            return true;
        }

        value = false;
        return false;
    }

    private static bool TryGetProperty(JsonElement obj, string name, out JsonElement value)
    {
        value = default;
        if (obj.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // The exact name is tried first. The case-insensitive scan then returns the first matching
        // property in document order.
        if (obj.TryGetProperty(name, out value))
        {
            return true;
        }

        foreach (var property in obj.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        return false;
    }
}
