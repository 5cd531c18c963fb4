using System.Globalization;

namespace AlvaTo.Common.Text;

/// <summary>
/// Turns a URL or a host written in a policy into the bare lower-case host that domain rules
/// compare: scheme, user info, port, path, query and a trailing dot are removed, and
/// internationalized names become their ASCII form. Wildcard labels ("*.example.com") are kept
/// for the caller to judge.
/// </summary>
public static class UrlPolicyDomainNormalizer
{
    private static readonly IdnMapping s_idn = new();

    /// <summary>The host of <paramref name="raw"/>, or null when nothing usable is left.</summary>
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = raw.Trim();

        var schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd >= 0) text = text[(schemeEnd + 3)..];

        var hostEnd = text.IndexOfAny(['/', '?', '#', '\\']);
        if (hostEnd >= 0) text = text[..hostEnd];

        var at = text.LastIndexOf('@');
        if (at >= 0) text = text[(at + 1)..];

        // A bracketed IPv6 literal keeps its colons; otherwise a colon starts the port.
        var colon = text.StartsWith('[') ? text.IndexOf(']') + 1 : text.IndexOf(':');
        if (colon >= 0) text = text[..colon];

        text = text.Trim().TrimEnd('.');
        if (text.Length == 0) return null;

        if (!text.Contains('*') && text.Any(c => c > 0x7F))
        {
            try
            {
                text = s_idn.GetAscii(text);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        return text.ToLowerInvariant();
    }

    /// <summary>Normalizes each value, dropping unusable ones and case-insensitive repeats; order is kept.</summary>
    public static string[] NormalizeMany(IEnumerable<string?> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return values
            .Select(Normalize)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Normalizes the values of a policy's domain fields, as <see cref="NormalizeMany"/> does.</summary>
    public static string[] NormalizePolicyFieldValues(IEnumerable<string?> values) => NormalizeMany(values);
}
