/*
 * Builds a normalized blocked-navigation report from a JSON payload. TryCreateRequired rejects the
 * payload when reason or targetScheme is absent or normalizes to null or blank. CreateWithDefaults
 * substitutes fallback values instead. Both then use Create, which reads the optional host, origin
 * and path fields through the normalizer, where rejected values become null. Property lookup tries
 * the exact name first and then a case-insensitive match.
 */
using System.Text.Json;

namespace AlvaTo.Service.Proctoring;

/// <summary>
/// Every field holds a normalized value. The nullable ones are null when the payload lacks them or
/// the normalizer rejects them.
/// </summary>
internal sealed record ProctoringWebNavigationBlockedReport(
    string Reason,
    string TargetScheme,
    string? TargetHost,
    string? TargetOrigin,
    string? TargetPath,
    string? RedirectOrigin,
    string? RedirectPath);

// Fail closed for the fields needed by a valid observation.
internal static class ProctoringWebNavigationBlockedReportPolicy
{
    /// <summary>
    /// When this returns false, report is null.
    /// </summary>
    public static bool TryCreateRequired(JsonElement payload, out ProctoringWebNavigationBlockedReport? report)
    {
        report = null;
        var reason = ProctoringWebNavigationReportNormalizer.NormalizeReason(
            TryGetScalarString(payload, "reason"));
        if (string.IsNullOrWhiteSpace(reason))
        {
            return false;
        }

        var targetScheme = ProctoringWebNavigationReportNormalizer.NormalizeToken(
            TryGetScalarString(payload, "targetScheme"));
        if (string.IsNullOrWhiteSpace(targetScheme))
        {
            return false;
        }

        report = Create(payload, reason, targetScheme);
        return true;
    }

    // Only for callers that already require report detail before reading it.
    public static ProctoringWebNavigationBlockedReport CreateWithDefaults(JsonElement payload)
    {
        // The fallbacks replace only null results. A non-object payload therefore yields
        // "blocked_navigation", "unknown" and null for every optional field.
        var reason = ProctoringWebNavigationReportNormalizer.NormalizeReason(
                         TryGetScalarString(payload, "reason"))
                     ?? "blocked_navigation";
        var targetScheme = ProctoringWebNavigationReportNormalizer.NormalizeToken(
                               TryGetScalarString(payload, "targetScheme"))
                           ?? "unknown";
        return Create(payload, reason, targetScheme);
    }

    private static ProctoringWebNavigationBlockedReport Create(
        JsonElement payload,
        string reason,
        string targetScheme)
    {
        return new ProctoringWebNavigationBlockedReport(
            Reason: reason,
            TargetScheme: targetScheme,
            TargetHost: ProctoringWebNavigationReportNormalizer.NormalizeHost(
                TryGetScalarString(payload, "targetHost")),
            TargetOrigin: ProctoringWebNavigationReportNormalizer.NormalizeOrigin(
                TryGetScalarString(payload, "targetOrigin")),
            TargetPath: ProctoringWebNavigationReportNormalizer.NormalizePath(
                TryGetScalarString(payload, "targetPath")),
            RedirectOrigin: ProctoringWebNavigationReportNormalizer.NormalizeOrigin(
                TryGetScalarString(payload, "redirectOrigin")),
            RedirectPath: ProctoringWebNavigationReportNormalizer.NormalizePath(
                TryGetScalarString(payload, "redirectPath")));
    }

    /// <summary>
    /// Scalars become text, so {"targetScheme": 5} gives "5" and true gives "True". Objects, arrays
    /// and JSON null give null.
    /// </summary>
    private static string? TryGetScalarString(JsonElement payload, string property)
    {
        return TryGetProperty(payload, property, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetRawText(),
                JsonValueKind.True => bool.TrueString,
                JsonValueKind.False => bool.FalseString,
                _ => null
            }
            : null;
    }

    private static bool TryGetProperty(
        JsonElement payload,
        string property,
        out JsonElement value)
    {
        // A non-object payload has no properties, so every lookup misses.
        if (payload.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }

        if (payload.TryGetProperty(property, out value))
        {
            return true;
        }

        // The first case-insensitive match in document order wins, so "Reason" satisfies "reason"
        // when no exact key exists.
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
