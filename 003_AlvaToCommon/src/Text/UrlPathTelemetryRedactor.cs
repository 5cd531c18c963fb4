/*
 * Produces a telemetry-friendly URL path by removing query and fragment and replacing segments
 * that look like identifiers or personal data with ":id". Segments are percent-decoded only for
 * testing; kept segments are written back in their original form. A segment is replaced if any one
 * of four checks recognizes it as email-like, a GUID, a long hex string or a mixed
 * letter-and-digit token.
 */
namespace AlvaTo.Common.Text;

public static class UrlPathTelemetryRedactor
{
    public static string? RedactSensitiveSegments(string? path)
    {
        path = StripQueryAndFragment(path?.Trim());
        // Relative or absolute URLs without a leading slash return null rather than being guessed
        // at.
        if (string.IsNullOrWhiteSpace(path) || !path.StartsWith('/'))
        {
            return null;
        }

        if (path == "/")
        {
            return "/";
        }

        // Splitting keeps empty segments, so the leading slash, doubled slashes and a trailing
        // slash survive unchanged, for example "/users/a%40b.c/x" becomes "/users/:id/x".
        var segments = path.Split('/');
        var parts = new System.Text.StringBuilder(path.Length);
        for (var i = 0; i < segments.Length; i++)
        {
            if (i > 0)
            {
                parts.Append('/');
            }

            var segment = segments[i];
            parts.Append(IsSensitiveSegment(segment) ? ":id" : segment);
        }

        return parts.ToString();
    }

    private static string? StripQueryAndFragment(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var idx = value.IndexOfAny(['?', '#']);
        return idx < 0 ? value : value[..idx];
    }

    private static bool IsSensitiveSegment(string segment)
    {
        if (string.IsNullOrWhiteSpace(segment))
        {
            return false;
        }

        var unescaped = SafeUnescape(segment);
        return IsEmailLike(unescaped)
            || IsGuidLike(unescaped)
            || IsLongHexToken(unescaped)
            || IsHighEntropyToken(unescaped);
    }

    /// <summary>
    /// If unescaping throws, the raw segment is tested as it is instead of failing the whole path.
    /// </summary>
    private static string SafeUnescape(string value)
    {
        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch (UriFormatException)
        {
            return value;
        }
    }

    /// <summary>
    /// Any segment holding both '@' and '.' counts, not only well-formed addresses.
    /// </summary>
    private static bool IsEmailLike(string value) =>
        value.Contains('@', StringComparison.Ordinal) && value.Contains('.', StringComparison.Ordinal);

    private static bool IsGuidLike(string value) => Guid.TryParse(value, out _);

    /// <summary>
    /// At least 24 hex digits of either case are needed, so short numeric ids such as "12345" are
    /// kept.
    /// </summary>
    private static bool IsLongHexToken(string value) =>
        value.Length >= 24 && value.All(IsHex);

    /// <summary>
    /// A 24-plus character run of letters, digits and "-_.~=" counts only with a letter plus a
    /// digit or capital, so "introduction-to-the-course" is kept while adding one digit would
    /// redact it; any other character rules the segment out.
    /// </summary>
    private static bool IsHighEntropyToken(string value)
    {
        if (value.Length < 24)
        {
            return false;
        }

        var hasLetter = false;
        var hasDigit = false;
        var hasUpper = false;
        foreach (var c in value)
        {
            if (char.IsLetter(c))
            {
                hasLetter = true;
                hasUpper |= char.IsUpper(c);
                continue;
            }
            if (char.IsDigit(c))
            {
                hasDigit = true;
                continue;
            }
            switch (c)
            {
                case '-':
                case '_':
                case '.':
                case '~':
                case '=':
                    continue;
                default:
                    return false;
            }
        }

        return hasLetter && (hasDigit || hasUpper);
    }

    private static bool IsHex(char c) =>
        c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F');
}
