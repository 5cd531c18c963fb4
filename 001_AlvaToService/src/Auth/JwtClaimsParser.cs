using System.Text.Json;

namespace AlvaTo.Service.Auth;

/// <summary>
/// Decodes the payload of a sign-in JWT to read clientId, userRole and schoolId. The signature is
/// not checked here: the backend verifies the token, and the service only needs to know whose token
/// it holds.
/// </summary>
public static class JwtClaimsParser
{
    /// <summary>
    /// Returns null for a null, blank or malformed token and for a payload without a clientId. A
    /// numeric claim is read as its invariant text.
    /// </summary>
    public static JwtIdentity? GetIdentity(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;
        var parts = token.Split('.');
        if (parts.Length != 3 || parts[1].Length == 0)
            return null;
        try
        {
            using var payload = JsonDocument.Parse(DecodeBase64Url(parts[1]));
            if (payload.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            var clientId = ReadClaim(payload.RootElement, "clientId");
            return string.IsNullOrWhiteSpace(clientId)
                ? null
                : new JwtIdentity(
                    clientId,
                    ReadClaim(payload.RootElement, "userRole"),
                    ReadClaim(payload.RootElement, "schoolId"));
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    private static string? ReadClaim(JsonElement payload, string name)
    {
        if (!payload.TryGetProperty(name, out var value))
            return null;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null
        };
    }

    /// <summary>
    /// JWT segments are base64url without padding, so the alphabet is mapped back and the padding
    /// restored before decoding.
    /// </summary>
    private static byte[] DecodeBase64Url(string segment)
    {
        var text = segment.Replace('-', '+').Replace('_', '/');
        text = (text.Length % 4) switch
        {
            2 => text + "==",
            3 => text + "=",
            0 => text,
            _ => throw new FormatException("Invalid base64url length.")
        };
        return Convert.FromBase64String(text);
    }
}
