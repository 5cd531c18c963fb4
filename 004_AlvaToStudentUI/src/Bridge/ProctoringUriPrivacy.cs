namespace AlvaTo.Student.UI.Bridge;

internal static class ProctoringUriPrivacy
{
    public static bool IsHttpOrHttps(Uri uri) =>
        string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);

    public static string? OriginWithoutUserInfo(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (!IsHttpOrHttps(uri) || string.IsNullOrWhiteSpace(uri.Host))
            return null;

        // Uses the punycode form of internationalized hosts when it is available.
        var host = string.IsNullOrWhiteSpace(uri.IdnHost) ? uri.Host : uri.IdnHost;
        if (uri.HostNameType == UriHostNameType.IPv6 && !host.StartsWith('['))
            host = "[" + host.Trim('[', ']') + "]";

        // Default ports are left out, so port 443 on https adds nothing.
        var port = uri.IsDefaultPort
            ? string.Empty
            : ":" + uri.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return uri.Scheme + "://" + host + port;
    }
}
