using System.Text.Json;
using AlvaTo.Student.UI.Policy;

namespace AlvaTo.Student.UI.Bridge;

/// <summary>
/// Whether the strict policy lock holds, and what that means for the WebView: no developer
/// tools, no default context menu, no downloads.
/// </summary>
public sealed class WebViewLockdownState
{
    /// <summary>True while a policy.changed event reported strict mode.</summary>
    public bool IsStrict { get; private set; }

    /// <summary>Reads strict mode from a policy.changed payload; an unreadable payload changes nothing.</summary>
    public bool UpdateFromPolicyEvent(JsonElement payload)
    {
        var strict = ProctoringLockdownPayloadPolicy.TryExtractStrict(payload);
        if (strict is null || strict == IsStrict) return false;
        IsStrict = strict.Value;
        return true;
    }

    /// <summary>Drops the lock, as when the service connection ends.</summary>
    public void Release() => IsStrict = false;

    /// <summary>Writes the current state to the WebView.</summary>
    public void ApplyTo(IWebViewLockdownTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        target.AreDevToolsEnabled = !IsStrict;
        target.AreDefaultContextMenusEnabled = !IsStrict;
        target.AreDownloadsBlocked = IsStrict;
    }
}
