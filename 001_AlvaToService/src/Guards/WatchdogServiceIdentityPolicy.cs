/*
 * Accepts a registered ImagePath only when it is one double-quoted, fully qualified path with
 * nothing after the closing quote, and names the same file as the expected path, comparing
 * case-insensitively after GetFullPath.
 */
namespace AlvaTo.Service.Guards;

internal static class WatchdogServiceIdentityPolicy
{
    public static bool ImagePathPointsTo(
        string? registeredImagePath, string expectedExecutablePath)
    {
        if (string.IsNullOrWhiteSpace(registeredImagePath) ||
            string.IsNullOrWhiteSpace(expectedExecutablePath))
        {
            return false;
        }

        var trimmed = registeredImagePath.Trim();
        // An unquoted path is rejected even if it names the right file.
        if (!trimmed.StartsWith('"'))
        {
            return false;
        }

        var closingQuote = trimmed.IndexOf('"', 1);
        // A closing quote at -1 or 1 means it is missing or the path is empty; any trailing
        // arguments, as in "C:\w.exe" -x, are rejected.
        if (closingQuote <= 1 ||
            !string.IsNullOrWhiteSpace(trimmed[(closingQuote + 1)..]))
        {
            return false;
        }

        var executable = trimmed[1..closingQuote];
        try
        {
            return Path.IsPathFullyQualified(executable) &&
                Path.IsPathFullyQualified(expectedExecutablePath) &&
                string.Equals(
                    Path.GetFullPath(executable),
                    Path.GetFullPath(expectedExecutablePath),
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
