/*
 * Turns free-form diagnostic text into a single-line, length-capped string, or null when nothing
 * printable is left. One pass folds whitespace and drops control characters, then the result is
 * trimmed and cut to fit.
 */
using System.Text;

namespace AlvaTo.Common.Text;

/// <summary>
/// Bounds opaque, display-only system diagnostic detail without making it an error.
/// </summary>
public static class CompactText
{
    public static string? Normalize(string? raw, int maxLength)
    {
        // A limit below 4 throws, so a truncated result always keeps at least one character before
        // the three-character ellipsis.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLength, 4);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var builder = new StringBuilder(raw.Length);
        var lastWasSpace = false;
        foreach (var character in raw)
        {
            // Whitespace is checked before control characters, so tabs and newlines become spaces
            // instead of being dropped; leading runs add nothing because the builder is still
            // empty.
            if (char.IsWhiteSpace(character))
            {
                if (builder.Length > 0 && !lastWasSpace)
                {
                    builder.Append(' ');
                }
                lastWasSpace = true;
            }
            else if (!char.IsControl(character))
            {
                builder.Append(character);
                lastWasSpace = false;
            }
        }

        var compact = builder.ToString().Trim();
        if (compact.Length == 0)
        {
            return null;
        }
        // Truncated output is exactly maxLength long, for example a limit of 10 turns
        // "abcdefghijklm" into "abcdefg...".
        return compact.Length <= maxLength
            ? compact
            : compact[..(maxLength - 3)] + "...";
    }
}
