using System.Text.Json;

namespace AlvaTo.Student.UI.Bridge;

/// <summary>
/// Reads local forwarder candidate URLs given as one string: a JSON string array, or a list
/// separated by commas, semicolons or whitespace.
/// </summary>
internal static class LocalForwarderCandidatePayload
{
    private static readonly char[] Separators = [',', ';', ' ', '\t', '\r', '\n'];

    /// <summary>
    /// Returns the trimmed, non-empty entries in their original order; null or blank gives none.
    /// </summary>
    public static IReadOnlyList<string> ParseString(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<string>();
        var trimmed = raw.Trim();
        if (trimmed.StartsWith('['))
        {
            try
            {
                var items = JsonSerializer.Deserialize<string?[]>(trimmed) ?? [];
                return items
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Select(item => item!.Trim())
                    .ToArray();
            }
            catch (JsonException)
            {
                // Not a JSON array after all: read it as a separated list below.
            }
        }
        return trimmed.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
