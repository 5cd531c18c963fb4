/*
 * Decides from two environment variables which domains to leave unblocked during development.
 * ResolveDomains returns nothing unless the enable variable holds a truthy value; otherwise it
 * returns the built-in list, extended by any normalized domains listed in the second variable.
 */
using AlvaTo.Common.Text;

namespace AlvaTo.Service.Guards.Network;

internal static class NetworkDevelopmentBypassPolicy
{
    public const string EnabledEnvVar = "ALVATO_NETWORK_DEV_UNBLOCK";
    public const string DomainsEnvVar = "ALVATO_NETWORK_DEV_UNBLOCK_DOMAINS";

    /// <summary>
    /// List entries may be separated by whitespace, commas, semicolons or pipes, e.g. "a.com,
    /// b.com|c.com".
    /// </summary>
    private static readonly char[] s_domainSeparators =
    {
        ' ', '\t', '\r', '\n', ',', ';', '|'
    };

    public static readonly string[] DefaultDomains =
    {
        "claude.ai",
        "api.anthropic.com",
        "anthropic.com",
        "console.anthropic.com",
        "github.com",
        "api.github.com",
        "raw.githubusercontent.com",
        "objects.githubusercontent.com",
        "chatgpt.com",
        "chat.openai.com",
        "openai.com",
        "api.openai.com",
        "auth.openai.com",
        "oaistatic.com",
        "cdn.oaistatic.com",
        "persistent.oaistatic.com",
        "oaiusercontent.com",
        "files.oaiusercontent.com"
    };

    /// <summary>
    /// Callers may pass their own lookup; null falls back to the process environment.
    /// </summary>
    public static string[] ResolveDomains(Func<string, string?>? reader = null)
    {
        reader ??= Environment.GetEnvironmentVariable;

        if (!ParseEnabled(reader(EnabledEnvVar)))
        {
            return Array.Empty<string>();
        }

        string[] configured = ParseDomains(reader(DomainsEnvVar));
        if (configured.Length == 0)
        {
            // Returns the shared static array itself, not a copy.
            return DefaultDomains;
        }

        // Built-in entries come first; a configured domain equal to one of them ignoring case is
        // dropped, as are repeats within the configured list.
        return DefaultDomains.Concat(configured).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static bool ParseEnabled(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        string value = raw.Trim();
        // Only "1", "true", "yes" or "on" after trimming enable the bypass, the words in any case;
        // "0" or an unset variable disable it.
        return value.Equals("1", StringComparison.Ordinal)
            || value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || value.Equals("on", StringComparison.OrdinalIgnoreCase);
    }

    private static string[] ParseDomains(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        return UrlPolicyDomainNormalizer.NormalizeMany(
            raw.Split(s_domainSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}
