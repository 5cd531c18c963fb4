/*
 * Decides WebView2 permission requests from host info fetched through the provider on every call,
 * so consent or proctoring changes apply to the next request. The origin host must be alvato.ai,
 * alvato.com or a subdomain of either. Past that check, only camera, microphone, desktop media
 * stream and clipboard read can be allowed, and only under strict proctoring, with the matching
 * consent for the media kinds. MapKind converts WebView2's permission kinds into this policy's own
 * enum.
 */
using Microsoft.Web.WebView2.Core;
using AlvaTo.Common.Bridge;
using Serilog;

namespace AlvaTo.Student.UI.Bridge;

public sealed class PermissionPolicy
{
    private readonly Func<FpHostInfo> _hostInfoProvider;
    private readonly ILogger _logger;

    public PermissionPolicy(Func<FpHostInfo> hostInfoProvider, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(hostInfoProvider);
        ArgumentNullException.ThrowIfNull(logger);
        _hostInfoProvider = hostInfoProvider;
        _logger = logger;
    }

    public PermissionDecision Decide(PermissionKind kind, Uri? origin)
    {
        var info = _hostInfoProvider();
        var strict = info.Capabilities.StrictProctoring;
        var consent = info.Consent;

        // The origin check runs before any consent test, so an untrusted or missing origin is
        // denied whatever the consent says.
        if (origin is null || !IsTrustedOrigin(origin))
        {
            _logger.Debug("permission {Kind}: untrusted origin {Origin} -> Deny", kind, origin);
            return PermissionDecision.Deny;
        }

        // For example, with strict true, CameraStream true and MicStream false, Camera is allowed
        // and Microphone is denied. DesktopMediaStream is also allowed because it follows the
        // camera flag. Notifications, geolocation, file access and Other are always denied.
        return kind switch
        {
            PermissionKind.Camera when strict && consent.CameraStream => PermissionDecision.Allow,
            PermissionKind.Microphone when strict && consent.MicStream => PermissionDecision.Allow,
            PermissionKind.DesktopMediaStream when strict && consent.CameraStream => PermissionDecision.Allow,
            PermissionKind.ClipboardRead when strict => PermissionDecision.Allow,
            _ => PermissionDecision.Deny,
        };
    }

    /// <summary>
    /// Any WebView2 kind without a listed counterpart maps to Other, which Decide always denies.
    /// </summary>
    public static PermissionKind MapKind(CoreWebView2PermissionKind kind) => kind switch
    {
        CoreWebView2PermissionKind.Camera => PermissionKind.Camera,
        CoreWebView2PermissionKind.Microphone => PermissionKind.Microphone,
        CoreWebView2PermissionKind.ClipboardRead => PermissionKind.ClipboardRead,
        CoreWebView2PermissionKind.Notifications => PermissionKind.Notifications,
        CoreWebView2PermissionKind.Geolocation => PermissionKind.Geolocation,
        CoreWebView2PermissionKind.FileReadWrite => PermissionKind.FileReadWrite,
        _ => PermissionKind.Other,
    };

    private static bool IsTrustedOrigin(Uri origin)
    {
        // Only the brand hosts and their subdomains are trusted. We treat
        // any other origin (e.g. an injected sub-iframe from a partner site)
        // as untrusted by default.
        var host = origin.Host.ToLowerInvariant();
        // The host is lowercased first, so "Tenant.AlvaTo.AI" still matches. Only the host is
        // compared; scheme and port play no part.
        if (host == "alvato.ai" || host == "alvato.com") return true;

        // Subdomains (e.g. tenant.alvato.ai) inherit trust.
        foreach (var suffix in s_trustedHostSuffixes)
        {
            // The leading dot keeps look-alike hosts such as evilalvato.ai from matching.
            if (host.EndsWith(suffix, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// A new brand domain needs both an exact-host test above and a leading-dot suffix here.
    /// </summary>
    private static readonly string[] s_trustedHostSuffixes = new[]
    {
        ".alvato.ai",
        ".alvato.com",
    };
}
