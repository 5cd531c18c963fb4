/*
 * Parses a URL pattern text into a host plus optional wildcard path pattern and tests absolute
 * http or https URIs against it. Parse validates the scheme prefix and host, then chooses between
 * whole-host mode and a case-insensitive regex built from the full pattern text. Matches first
 * requires the target host to equal the pattern host or be a subdomain of it, then consults the
 * regex only for path patterns.
 */
using System.Text.RegularExpressions;

namespace AlvaTo.Common.Text;

public sealed class ProctoringUrlPattern
{
    private readonly Regex? _pathPattern;

    private ProctoringUrlPattern(string value, string host, bool wholeHost)
    {
        Value = value;
        Host = host;
        IsWholeHost = wholeHost;
        if (!wholeHost)
        {
            // The whole original text, scheme included, is escaped and each literal asterisk
            // becomes ".*", so "*://" turns into a pattern matching any scheme; construction
            // errors surface to Parse, which turns them into null.
            _pathPattern = new Regex(
                Regex.Escape(value).Replace(@"\*", ".*", StringComparison.Ordinal),
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking,
                Regex.InfiniteMatchTimeout);
        }
    }

    public string Value { get; }
    public string Host { get; }
    public bool IsWholeHost { get; }

    public bool Matches(Uri target)
    {
        // IdnHost gives the ASCII form of the host, and the leading dot in the suffix check means
        // "exam.example.com" matches host "example.com" while "badexample.com" does not.
        if (!target.IsAbsoluteUri
            || target.Scheme is not ("http" or "https")
            || (!target.IdnHost.Equals(Host, StringComparison.OrdinalIgnoreCase)
                && !target.IdnHost.EndsWith("." + Host, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        if (IsWholeHost)
        {
            return true;
        }

        // Query text on the target is compared only when the pattern itself contains '?',
        // otherwise it is cut off before matching.
        var pathWithQuery = Value.Contains('?', StringComparison.Ordinal)
            ? target.GetLeftPart(UriPartial.Query)
            : target.GetLeftPart(UriPartial.Path);
        return _pathPattern!.IsMatch(pathWithQuery);
    }

    public static ProctoringUrlPattern? Parse(string? raw)
    {
        var value = raw?.Trim();
        // Blank input and text over 2048 characters are rejected before any parsing.
        if (string.IsNullOrEmpty(value) || value.Length > 2048)
        {
            return null;
        }

        var schemeLength = 0;
        // Only "*://" is case-sensitive; a pattern with no scheme is allowed and starts at the
        // host, but any other scheme is rejected.
        if (value.StartsWith("*://", StringComparison.Ordinal))
        {
            schemeLength = 4;
        }
        else if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            schemeLength = 8;
        }
        else if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            schemeLength = 7;
        }
        else if (value.Contains("://", StringComparison.Ordinal))
        {
            return null;
        }

        var remainder = value[schemeLength..];
        var pathStart = remainder.IndexOfAny(['/', '?', '#']);
        var hostCandidate = pathStart < 0 ? remainder : remainder[..pathStart];
        // Wildcards and a leading dot are stripped so "*.example.com" yields host "example.com";
        // the stripped form is still inspected below for ':' and '@', which rule out ports and
        // user info.
        var hostTextCandidate = hostCandidate.Trim('*').TrimStart('.');
        var host = UrlPolicyDomainNormalizer.Normalize(hostTextCandidate);
        if (host == null || Uri.CheckHostName(host) != UriHostNameType.Dns || !host.Contains('.', StringComparison.Ordinal)
            || hostTextCandidate.Contains(':', StringComparison.Ordinal)
            || hostTextCandidate.Contains('@', StringComparison.Ordinal))
        {
            return null;
        }

        var suffix = pathStart < 0 ? string.Empty : remainder[pathStart..];
        try
        {
            return suffix is "" or "/" or "/*"
                ? new ProctoringUrlPattern(value, host, wholeHost: true)
                : new ProctoringUrlPattern(value, host, wholeHost: false);
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }
}
