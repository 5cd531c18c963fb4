using System.Text.Json;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Parses a text list of local forwarder URLs, as set in an environment variable or sent as one
/// IPC string.
/// </summary>
internal static class LocalForwarderCandidatePayload
{
    private static readonly char[] s_separators = [',', ';', '\n', '\r', '\t', ' '];

    /// <summary>
    /// Accepts a JSON array of strings or a list separated by commas, semicolons or whitespace.
    /// Entries are trimmed, blanks dropped and the order kept; nothing is validated here. For
    /// example "http://10.0.0.5:4443, http://127.0.0.1:4443" gives two entries.
    /// </summary>
    public static IReadOnlyList<string> ParseString(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        var text = raw.Trim();
        if (text.StartsWith('['))
        {
            try
            {
                using var document = JsonDocument.Parse(text);
                if (document.RootElement.ValueKind == JsonValueKind.Array)
                {
                    return document.RootElement.EnumerateArray()
                        .Where(item => item.ValueKind == JsonValueKind.String)
                        .Select(item => item.GetString()!.Trim())
                        .Where(item => item.Length > 0)
                        .ToArray();
                }
            }
            catch (JsonException)
            {
                // Not JSON after all: read it as a separated list below.
            }
        }

        return text.Split(s_separators, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }
}
