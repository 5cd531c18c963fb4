namespace AlvaTo.Student.UI.Bridge;

/// <summary>
/// Web navigation policy wire model.
/// </summary>
internal sealed record ProctoringWebNavigationControlPayload(
    string? Mode,
    bool BlockAllWeb,
    Uri PinnedUrl,
    bool? RequireExactPinnedUrl,
    string[]? UrlDomains,
    string[]? AllowedDomains,
    string[]? BlockedDomains,
    string[]? BlockedUrlPatterns);
