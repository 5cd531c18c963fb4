/*
 * Normalizes client target identifiers and expands list-like input into a deduplicated, bounded
 * array. Normalize trims, rejects blank or overlong text and rewrites any parsable GUID to one
 * canonical form; Equals and NormalizeMany both build on it. NormalizeMany sends each input
 * through SplitTargetList, which reads JSON string arrays recursively and otherwise splits on
 * separator characters.
 */
using System.Text.Json;

namespace AlvaTo.Common.Text;

public static class TargetClientIdNormalizer
{
    /// <summary>
    /// NormalizeMany stops adding targets once this many distinct values are collected.
    /// </summary>
    public const int MaxNormalizedTargetCount = 128;
    public const int MaxNormalizedTargetTextLength = 512;
    /// <summary>
    /// Space and tab count as separators, so a single identifier can never contain inner whitespace
    /// once split.
    /// </summary>
    private static readonly char[] _targetListSeparators = [',', '\n', '\r', ';', '|', ' ', '\t'];

    public static string? Normalize(string? raw)
    {
        var value = raw?.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (value.Length > MaxNormalizedTargetTextLength)
        {
            return null;
        }

        // A GUID given in braces, without hyphens or in upper case comes back lowercase and
        // hyphenated, while any other text keeps its exact case.
        return Guid.TryParse(value, out var guid) ? guid.ToString("D") : value;
    }

    /// <summary>
    /// Blank, overlong and missing values all normalize to null, so any two of them compare equal.
    /// </summary>
    public static bool Equals(string? left, string? right) =>
        string.Equals(Normalize(left), Normalize(right), StringComparison.Ordinal);

    public static string[] NormalizeMany(IEnumerable<string?> values)
    {
        var targets = new List<string>(MaxNormalizedTargetCount);
        // Ordinal comparison on normalized values means GUID spellings collapse into one entry,
        // but "Abc" and "abc" stay distinct; the first occurrence sets the output order.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in values)
        {
            foreach (var candidate in SplitTargetList(raw))
            {
                var normalized = Normalize(candidate);
                if (normalized == null || !seen.Add(normalized))
                {
                    continue;
                }

                targets.Add(normalized);
                if (targets.Count >= MaxNormalizedTargetCount)
                {
                    return [.. targets];
                }
            }
        }

        return [.. targets];
    }

    private static IEnumerable<string> SplitTargetList(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            yield break;
        }

        var value = raw.Trim();
        if (TryReadJsonArray(value, out var jsonArray))
        {
            // Each JSON element is split again, so ["a,b","A"] yields a, b and A, and an element
            // holding JSON array text is read the same way.
            foreach (var item in jsonArray.SelectMany(SplitTargetList))
            {
                yield return item;
            }
            yield break;
        }

        foreach (var part in value.Split(
                     _targetListSeparators,
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            yield return part;
        }
    }

    private static bool TryReadJsonArray(string raw, out string[] values)
    {
        values = [];
        // The bracket check skips parsing for ordinary text; invalid JSON such as "[a,b]" falls
        // back to separator splitting and yields "[a" and "b]".
        if (raw.Length < 2 || raw[0] != '[' || raw[^1] != ']')
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            // Numbers, objects, nulls and blank strings inside the array are silently dropped.
            values = document.RootElement.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Cast<string>()
                .ToArray();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
