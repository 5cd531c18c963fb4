/*
 * Turns operator settings JSON into a list of allowed Windows process names. Five alias fields are
 * looked up case-insensitively and their values merged. Each field may hold a JSON array of
 * strings, or a single string that is either JSON array text or a separator-delimited list. Values
 * are trimmed, stripped of control characters, length-checked, de-duplicated ignoring case and
 * capped at 128. Entries that look like mobile package names are counted and dropped.
 */
using System.Text;
using System.Text.Json;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Parses operator-controlled allowed application lists and rejects mobile package
/// identifiers.
/// </summary>
public static class ProctoringAllowedAppPolicy
{
    private const string AppBlockEnabledFieldName = "appBlockEnabled";

    public const int MaxAllowedProcessCount = 128;
    public const int MaxAllowedProcessTextLength = 512;
    /// <summary>
    /// 131072 characters; a longer string field yields no values at all rather than a truncated
    /// list.
    /// </summary>
    public const int MaxAllowedProcessJsonTextLength = 128 * 1024;
    /// <summary>
    /// All present fields are read and concatenated in this order, so the order decides which
    /// spelling survives case-insensitive de-duplication.
    /// </summary>
    private static readonly string[] s_allowedAppFieldNames =
    [
        "allowedApps",
        "allowedProcesses",
        "allowedWindows",
        "allowedExecutables",
        "whitelistApps",
    ];

    private static readonly char[] s_scalarSeparators = ['\n', '\r', '\t', ',', ';', '|'];
    private static readonly string[] s_windowsExecutableExtensions = [".exe", ".com", ".bat", ".cmd", ".scr"];

    /// <summary>
    /// Only a JSON false counts; a missing field, true, or the string "false" all return false
    /// here.
    /// </summary>
    public static bool IsAppBlockExplicitlyDisabled(JsonElement settings)
        => settings.ValueKind == JsonValueKind.Object
           && TryGetProperty(settings, AppBlockEnabledFieldName, out JsonElement toggle)
           && toggle.ValueKind == JsonValueKind.False;

    /// <summary>
    /// Examples: "com.example.app" has two dots and returns true. "my.tool.exe" ends in .exe, and a
    /// value containing a slash or backslash is treated as a path, so both return false. "notepad"
    /// has no dots and returns false.
    /// </summary>
    public static bool LooksLikeMobilePackageName(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        string trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        if (trimmed.Contains('\\', StringComparison.Ordinal) || trimmed.Contains('/', StringComparison.Ordinal))
        {
            return false;
        }

        foreach (string extension in s_windowsExecutableExtensions)
        {
            if (trimmed.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return trimmed.Count(static ch => ch == '.') >= 2;
    }

    public static bool TryExtractAllowedProcesses(JsonElement settings, out string[] allowedProcesses)
        => TryExtractAllowedProcesses(settings, out allowedProcesses, out _);

    public static bool TryExtractAllowedProcesses(
        JsonElement settings,
        out string[] allowedProcesses,
        out int rejectedNonWindowsCount)
    {
        // The outs are set first, so every early false leaves an empty array and a zero count.
        allowedProcesses = [];
        rejectedNonWindowsCount = 0;

        if (settings.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var foundAllowedList = false;
        var jsonListValues = new List<string>();
        foreach (string fieldName in s_allowedAppFieldNames)
        {
            if (!TryGetProperty(settings, fieldName, out JsonElement field))
            {
                continue;
            }

            // A field counts as found even if its value is empty or of another JSON kind; the
            // method then still returns false if nothing survives.
            foundAllowedList = true;
            jsonListValues.AddRange(ExtractFieldValues(field));
        }

        if (!foundAllowedList)
        {
            return false;
        }

        string[] normalizedProcesses = jsonListValues
            .Select(NormalizeAllowedProcessText)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Counted after de-duplication and before the cap, so a package name repeated in different
        // case counts once.
        rejectedNonWindowsCount = normalizedProcesses.Count(LooksLikeMobilePackageName);

        allowedProcesses = normalizedProcesses
            .Where(value => !LooksLikeMobilePackageName(value))
            .Take(MaxAllowedProcessCount)
            .ToArray();

        return allowedProcesses.Length > 0;
    }

    private static IEnumerable<string> ExtractFieldValues(JsonElement field)
    {
        if (field.ValueKind == JsonValueKind.String)
        {
            return SplitScalarFieldValue(field.GetString());
        }

        if (field.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var values = new List<string>();
        // Array elements are not split on separators, and non-string elements, nested arrays
        // included, are skipped.
        foreach (JsonElement item in field.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                string? value = item.GetString()?.Trim();
                if (value is { Length: > 0 })
                {
                    values.Add(value);
                }
            }
        }

        return values;
    }

    private static string? NormalizeAllowedProcessText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string trimmed = value.Trim();
        // The 512-character limit is checked before control characters are removed.
        if (trimmed.Length == 0 || trimmed.Length > MaxAllowedProcessTextLength)
        {
            return null;
        }

        StringBuilder? normalized = null;
        for (var index = 0; index < trimmed.Length; index++)
        {
            char ch = trimmed[index];
            if (!char.IsControl(ch))
            {
                normalized?.Append(ch);
                continue;
            }

            if (normalized is null)
            {
                normalized = new StringBuilder(trimmed.Length);
                normalized.Append(trimmed.AsSpan(0, index));
            }
        }

        string cleaned = normalized is null ? trimmed : normalized.ToString().Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
    }

    private static string[] SplitScalarFieldValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return [];
        }

        string trimmed = value.Trim();
        if (trimmed.Length > MaxAllowedProcessJsonTextLength)
        {
            return [];
        }

        // Bracketed text is tried as a JSON array; "[a;b]" fails to parse and is split instead,
        // into "[a" and "b]".
        if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
        {
            string[]? parsedValues = TryParseJsonStringArray(trimmed);
            if (parsedValues is not null)
            {
                return parsedValues;
            }
        }

        // e.g. "notepad.exe, calc.exe;paint" yields three trimmed entries.
        return trimmed.Split(s_scalarSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string[]? TryParseJsonStringArray(string value)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(value);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            // Non-string items are dropped, so "[1, \"calc.exe\"]" yields only calc.exe.
            return document.RootElement.EnumerateArray()
                .Where(static item => item.ValueKind == JsonValueKind.String)
                .Select(static item => item.GetString()?.Trim())
                .Where(static item => !string.IsNullOrWhiteSpace(item))
                .Select(static item => item!)
                .ToArray();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// An exact match is tried first; otherwise the first property in document order whose name
    /// matches ignoring case is returned.
    /// </summary>
    private static bool TryGetProperty(JsonElement el, string name, out JsonElement value)
    {
        if (el.TryGetProperty(name, out value))
        {
            return true;
        }

        foreach (JsonProperty prop in el.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
