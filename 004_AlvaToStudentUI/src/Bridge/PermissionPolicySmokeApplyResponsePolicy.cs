/*
 * Checks the JSON reply to a policy apply request. It returns null only for an object whose "ok"
 * is JSON true. Otherwise it returns a failure, taking code and message from the reply where
 * present and from defaults where not.
 */
using System.Text.Json;

namespace AlvaTo.Student.UI.Bridge;

internal sealed record PermissionPolicySmokeApplyFailure(string Code, string Message);

internal static class PermissionPolicySmokeApplyResponsePolicy
{
    private const string DefaultCode = "unknown";
    private const string DefaultMessage = "policy apply response was not ok";

    public static PermissionPolicySmokeApplyFailure? GetFailure(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return new PermissionPolicySmokeApplyFailure(DefaultCode, DefaultMessage);
        }

        // Only the JSON literal true counts, so "ok": "true" or "ok": 1 is still a failure.
        if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True)
        {
            return null;
        }

        return new PermissionPolicySmokeApplyFailure(
            TryGetString(root, "code") ?? DefaultCode,
            TryGetString(root, "message") ?? DefaultMessage);
    }

    /// <summary>
    /// A missing, non-string or blank value gives null so the caller falls back to the default. For
    /// example, {"ok":false,"code":" "} yields code "unknown".
    /// </summary>
    private static string? TryGetString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var text = value.GetString();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }
}
