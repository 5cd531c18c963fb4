using System.Globalization;
using AlvaTo.Common.Text;

namespace AlvaTo.Service.Proctoring;

// Bound and redact page-controlled diagnostics before they leave the service.
internal static class ProctoringWebNavigationReportNormalizer
{
    private const int OperatorFacingTextMaxLength = 120;

    public static string? NormalizeReason(string? value)
    {
        return CompactText.Normalize(value, OperatorFacingTextMaxLength);
    }

    public static string? NormalizeToken(string? value)
    {
        value = CompactText.Normalize(value, OperatorFacingTextMaxLength);
        // Blank results become null, and the rest are lowercased, so "HTTPS " gives "https".
        return string.IsNullOrWhiteSpace(value) ? null : value.ToLowerInvariant();
    }

    public static string? NormalizeHost(string? value)
    {
        // "Example.COM. " becomes "example.com". The trailing dot is removed before the host-name
        // check.
        value = value?.Trim().TrimEnd('.').ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(value) ||
            Uri.CheckHostName(value) == UriHostNameType.Unknown)
        {
            return null;
        }

        return value;
    }

    public static string? NormalizeOrigin(string? value)
    {
        value = value?.Trim();
        if (string.IsNullOrWhiteSpace(value) ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // IdnHost is preferred so that international names come out in their ASCII form.
        var host = string.IsNullOrWhiteSpace(uri.IdnHost) ? uri.Host : uri.IdnHost;
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }

        host = host.ToLowerInvariant();
        // IPv6 hosts are bracketed so the port separator stays unambiguous.
        if (uri.HostNameType == UriHostNameType.IPv6 && !host.StartsWith('['))
        {
            host = "[" + host.Trim('[', ']') + "]";
        }

        var port = uri.IsDefaultPort
            ? string.Empty
            : ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
        return uri.Scheme.ToLowerInvariant() + "://" + host + port;
    }

    public static string? NormalizePath(string? value)
    {
        value = value?.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Drop query/fragment: extension URLs can carry sensitive identifiers.
        if (Uri.TryCreate(value, UriKind.Absolute, out var absoluteUri) &&
            (string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)))
        {
            return NormalizeRootedPath(absoluteUri.AbsolutePath);
        }

        // For a relative value, "/a/b?token=1#f" is cut to "/a/b".
        var suffixStart = value.IndexOfAny(['?', '#']);
        return NormalizeRootedPath(suffixStart < 0 ? value : value[..suffixStart]);
    }

    private static string? NormalizeRootedPath(string? value)
    {
        value = value?.Trim();
        // Values that are not rooted, such as "a/b", are rejected rather than guessed at.
        if (string.IsNullOrWhiteSpace(value) || !value.StartsWith('/'))
        {
            return null;
        }

        return CompactText.Normalize(
            UrlPathTelemetryRedactor.RedactSensitiveSegments(value),
            OperatorFacingTextMaxLength);
    }
}
