using System.Text.Json;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Reads the claims of an LMS JWT without checking its signature; the server that receives the
/// token does that. Only the payload segment is decoded.
/// </summary>
public static class JwtClaimsParser
{
    /// <summary>
    /// The identity of <paramref name="token"/>, or null when the token is missing, malformed,
    /// has no "clientId" claim, or carries an "exp" claim that has passed.
    /// </summary>
    public static JwtIdentity? GetIdentity(string? token) => GetIdentity(token, DateTimeOffset.UtcNow);

    internal static JwtIdentity? GetIdentity(string? token, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var parts = token.Trim().Split('.');
        if (parts.Length != 3 || !TryDecodeSegment(parts[1], out var payload))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(payload);
            var claims = document.RootElement;
            if (claims.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var clientId = ReadString(claims, "clientId");
            if (clientId is null)
            {
                return null;
            }

            // An expired token counts as signed out, so callers skip work until a fresh one is set.
            if (claims.TryGetProperty("exp", out var exp) &&
                exp.ValueKind == JsonValueKind.Number &&
                exp.TryGetInt64(out var expSeconds) &&
                expSeconds <= now.ToUnixTimeSeconds())
            {
                return null;
            }

            return new JwtIdentity(clientId, ReadString(claims, "userRole"), ReadString(claims, "schoolId"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? ReadString(JsonElement claims, string name)
    {
        if (!claims.TryGetProperty(name, out var value))
        {
            return null;
        }

        // Numeric ids are accepted in their JSON spelling.
        var text = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    private static bool TryDecodeSegment(string segment, out byte[] bytes)
    {
        var base64 = segment.Replace('-', '+').Replace('_', '/');
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        bytes = new byte[base64.Length];
        if (!Convert.TryFromBase64String(base64, bytes, out var written))
        {
            bytes = [];
            return false;
        }

        bytes = bytes[..written];
        return bytes.Length > 0;
    }
}
