/*
 * Builds a ProctoringWebNavigationControlPayload from a JSON payload, reading each field from the
 * top-level object first and falling back to a nested "settings" value. That value may be an
 * object or a JSON string holding an object. Property names are matched exactly first and then
 * case-insensitively. A top-level property that is present usually hides the settings copy, even
 * when its value cannot be used. Domain lists pass through UrlPolicyDomainNormalizer, the pinned
 * URL must be an absolute http(s) URI, and patterns are only length-filtered and capped.
 */
using System.Text.Json;
using AlvaTo.Common.Text;

namespace AlvaTo.Student.UI.Bridge;

internal static class ProctoringWebNavigationControlPayloadPolicy
{
    private const int MaxPinnedUrlLength = 500;

    public static ProctoringWebNavigationControlPayload Resolve(JsonElement payload)
    {
        // When settings arrive as a JSON string, the parsed document is disposed at the end of
        // Resolve, so every read of settingsPayload must finish before this method returns.
        using var settingsDocument = TryGetSettingsPayload(payload, out var settingsPayload);
        var hasSettingsPayload = settingsPayload.HasValue;
        var mode = ResolveString(payload, settingsPayload, hasSettingsPayload, "mode");
        // A missing or unreadable blockAllWeb becomes false, while requireExactPinnedUrl keeps
        // null to mean "not given".
        var blockAllWeb = ResolveBool(payload, settingsPayload, hasSettingsPayload, "blockAllWeb") ?? false;
        var pinnedUrl = ResolveHttpUri(ResolveString(payload, settingsPayload, hasSettingsPayload, "pinnedUrl"));
        // The aliases are tried in order, so requireExactPinnedUrl is checked before
        // pinnedUrlExactLock in each source.
        var requireExactPinnedUrl = ResolveBool(
            payload,
            settingsPayload,
            hasSettingsPayload,
            "requireExactPinnedUrl",
            "pinnedUrlExactLock");
        var urls = ResolveDomains(
            payload,
            settingsPayload,
            hasSettingsPayload,
            "urls");
        // Values from all matching aliases in the chosen source are merged before normalization,
        // not just the first alias found.
        var allowedDomains = ResolveDomains(
            payload,
            settingsPayload,
            hasSettingsPayload,
            "allowedDomains",
            "allowedUrls",
            "whitelistUrls");
        var blockedDomains = ResolveDomains(
            payload,
            settingsPayload,
            hasSettingsPayload,
            "blockedDomains",
            "blockedUrls",
            "blockedUrlsExtra",
            "blocklistUrls");
        var blockedUrlPatterns = ResolvePatterns(payload, settingsPayload, hasSettingsPayload);

        return new ProctoringWebNavigationControlPayload(
            mode,
            blockAllWeb,
            pinnedUrl,
            requireExactPinnedUrl,
            urls,
            allowedDomains,
            blockedDomains,
            blockedUrlPatterns);
    }

    private static string[] ResolvePatterns(
        JsonElement payload,
        JsonElement? settings,
        bool hasSettings)
    {
        // The same source rule as ResolveDomains applies: a top-level property, even an empty one,
        // hides the settings copy. Patterns longer than 2048 characters are dropped and at most
        // 1000 are kept, in source order.
        return ReadStringValues(
                TryGetProperty(payload, "blockedUrlPatterns", out _) || !hasSettings
                    ? payload
                    : settings!.Value,
                "blockedUrlPatterns")
            .Where(value => value.Length <= 2048)
            .Take(1000)
            .ToArray();
    }

    /// <summary>
    /// Returns the document the caller must dispose only when settings was a string that parsed to
    /// an object. For an object-valued settings the element belongs to the caller's document, so
    /// null is returned. A non-object root is disposed here, and malformed JSON yields no settings.
    /// </summary>
    private static JsonDocument? TryGetSettingsPayload(JsonElement payload, out JsonElement? settingsPayload)
    {
        settingsPayload = null;
        if (!TryGetProperty(payload, "settings", out var settings))
        {
            return null;
        }

        if (settings.ValueKind == JsonValueKind.Object)
        {
            settingsPayload = settings;
            return null;
        }

        if (settings.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var rawSettings = settings.GetString();
        if (string.IsNullOrWhiteSpace(rawSettings))
        {
            return null;
        }

        try
        {
            var document = JsonDocument.Parse(rawSettings);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                document.Dispose();
                return null;
            }

            settingsPayload = document.RootElement;
            return document;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? ResolveString(
        JsonElement payload,
        JsonElement? settingsPayload,
        bool hasSettingsPayload,
        string property)
    {
        // A top-level property that exists but is not a string gives null and does not fall back
        // to settings.
        if (TryGetProperty(payload, property, out var value))
        {
            return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        return hasSettingsPayload && TryGetString(settingsPayload!.Value, property, out var settingsValue)
            ? settingsValue
            : null;
    }

    private static bool? ResolveBool(
        JsonElement payload,
        JsonElement? settingsPayload,
        bool hasSettingsPayload,
        params string[] properties)
    {
        foreach (var property in properties)
        {
            // The first alias present on the top level decides. For example,
            // {"pinnedUrlExactLock":"yes"} returns null even if settings holds
            // requireExactPinnedUrl: true.
            if (TryGetProperty(payload, property, out var value))
            {
                return TryReadBool(value, out var parsed) ? parsed : null;
            }
        }

        if (!hasSettingsPayload)
        {
            return null;
        }

        foreach (var property in properties)
        {
            // Unlike the top-level pass, an unreadable value in settings is skipped and the next
            // alias is tried.
            if (TryGetBool(settingsPayload!.Value, property, out var parsed))
            {
                return parsed;
            }
        }

        return null;
    }

    private static string[] ResolveDomains(
        JsonElement payload,
        JsonElement? settingsPayload,
        bool hasSettingsPayload,
        params string[] properties)
    {
        var domains = ReadDomains(payload, properties);
        // Settings are consulted only when the top level yields nothing and has none of the
        // aliases. For example, "allowedDomains": [] at the top level returns an empty list and
        // ignores settings.
        if (domains.Length > 0 || HasAnyProperty(payload, properties) || !hasSettingsPayload)
        {
            return domains;
        }

        return ReadDomains(settingsPayload!.Value, properties);
    }

    private static string[] ReadDomains(JsonElement payload, params string[] properties)
    {
        return UrlPolicyDomainNormalizer.NormalizePolicyFieldValues(
            properties.SelectMany(property => ReadStringValues(payload, property)));
    }

    /// <summary>
    /// Iterates lazily. A non-empty string scalar gives one value. In arrays, only non-empty string
    /// items are yielded, and other items are skipped silently.
    /// </summary>
    private static IEnumerable<string> ReadStringValues(JsonElement payload, string property)
    {
        if (!TryGetProperty(payload, property, out var value))
        {
            yield break;
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            var raw = value.GetString();
            if (!string.IsNullOrEmpty(raw))
            {
                yield return raw;
            }

            yield break;
        }

        if (value.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var raw = item.GetString();
            if (!string.IsNullOrEmpty(raw))
            {
                yield return raw;
            }
        }
    }

    /// <summary>
    /// The value is trimmed, then rejected if it is blank or longer than 500 characters, not
    /// absolute, not http(s), carries user info, has port 0, has an empty host, or has a wildcard
    /// host.
    /// </summary>
    private static Uri? ResolveHttpUri(string? raw)
    {
        var value = raw?.Trim();
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaxPinnedUrlLength)
        {
            return null;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return null;
        }

        if (!ProctoringUriPrivacy.IsHttpOrHttps(uri)
            || !string.IsNullOrWhiteSpace(uri.UserInfo)
            || uri.Port == 0
            || string.IsNullOrWhiteSpace(uri.Host)
            || uri.Host.Contains('*', StringComparison.Ordinal))
        {
            return null;
        }

        return uri;
    }

    private static bool TryGetString(JsonElement payload, string property, out string? value)
    {
        if (!TryGetProperty(payload, property, out var item) || item.ValueKind != JsonValueKind.String)
        {
            value = null;
            return false;
        }

        value = item.GetString();
        return true;
    }

    private static bool TryGetBool(JsonElement payload, string property, out bool value)
    {
        value = false;
        return TryGetProperty(payload, property, out var item) && TryReadBool(item, out value);
    }

    /// <summary>
    /// Accepts JSON true/false, strings that bool.TryParse reads, and the string or number 0 or 1.
    /// For example, "1" gives true, while 2 or "2" is not readable and leaves value false.
    /// </summary>
    private static bool TryReadBool(JsonElement element, out bool value)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.True:
                value = true;
                return true;
            case JsonValueKind.False:
                value = false;
                return true;
            case JsonValueKind.String:
                if (bool.TryParse(element.GetString(), out value))
                {
                    return true;
                }

                if (int.TryParse(element.GetString(), out var textNumber) && textNumber is 0 or 1)
                {
                    value = textNumber == 1;
                    return true;
                }

                break;
            case JsonValueKind.Number:
                if (element.TryGetInt32(out var number) && number is 0 or 1)
                {
                    value = number == 1;
                    return true;
                }

                break;
        }

        value = false;
        return false;
    }

    private static bool HasAnyProperty(JsonElement payload, IEnumerable<string> properties)
    {
        return properties.Any(property => TryGetProperty(payload, property, out _));
    }

    /// <summary>
    /// A non-object element has no properties. When there is no exact match, the first
    /// case-insensitive match in document order is used.
    /// </summary>
    private static bool TryGetProperty(JsonElement payload, string property, out JsonElement value)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }

        if (payload.TryGetProperty(property, out value))
        {
            return true;
        }

        foreach (var item in payload.EnumerateObject())
        {
            if (!string.Equals(item.Name, property, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            value = item.Value;
            return true;
        }

        value = default;
        return false;
    }
}
