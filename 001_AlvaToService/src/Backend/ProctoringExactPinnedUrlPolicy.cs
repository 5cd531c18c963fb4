/*
 * Decides whether the pinned URL must match exactly; the lock is off whenever the pinned URL is
 * blank.
 */
namespace AlvaTo.Service.Backend;

internal static class ProctoringExactPinnedUrlPolicy
{
    public static bool Resolve(bool requestedExactLock, string pinnedUrl)
        => HasPinnedUrl(pinnedUrl) && requestedExactLock;

    /// <summary>
    /// A null request keeps the previous setting.
    /// </summary>
    public static bool Resolve(bool? requestedExactLock, bool previousExactLock, string pinnedUrl)
        => HasPinnedUrl(pinnedUrl) && (requestedExactLock ?? previousExactLock);

    private static bool HasPinnedUrl(string pinnedUrl)
        => !string.IsNullOrWhiteSpace(pinnedUrl);
}
