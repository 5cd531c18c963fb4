namespace AlvaTo.Student.UI.Bridge;

/// <summary>The small subset of the WebView API the lockdown may touch.</summary>
public interface IWebViewLockdownTarget
{
    bool AreDevToolsEnabled { get; set; }
    bool AreDefaultContextMenusEnabled { get; set; }
    /// <summary>
    /// This flag is true to block, unlike the two enable flags above it.
    /// </summary>
    bool AreDownloadsBlocked { get; set; }
}
