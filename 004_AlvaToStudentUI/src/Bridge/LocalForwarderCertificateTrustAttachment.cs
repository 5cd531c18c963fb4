/*
 * Hooks one WebView2 instance's server-certificate-error event and asks the policy about each
 * failing request URI. For allowed URIs it sets the action to AlwaysAllow and logs at information
 * level. Any other URI keeps WebView2's default action and is logged as a warning. Attach works
 * once per attachment, and Dispose unhooks the handler and clears the stored core.
 */
using Microsoft.Web.WebView2.Core;
using AlvaTo.Student.UI.Bootstrap;
using Serilog;

namespace AlvaTo.Student.UI.Bridge;

// Narrow adapter over the local forwarder certificate path. The
// product gate lives in LocalForwarderTrustPolicy; this file only observes
// WebView2's SSL callback, logs whether the request URI was allowed,
// and translates the boolean policy decision to WebView2 actions.
public sealed class LocalForwarderCertificateTrustAttachment : IDisposable
{
    private readonly LocalForwarderTrustPolicy _policy;
    private readonly ILogger _logger;
    private CoreWebView2? _core;

    public LocalForwarderCertificateTrustAttachment(LocalForwarderTrustPolicy policy, ILogger logger)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Attach(CoreWebView2 core)
    {
        ArgumentNullException.ThrowIfNull(core);
        // A second Attach throws instead of registering the handler twice or leaking the first
        // core's subscription.
        if (_core is not null)
        {
            throw new InvalidOperationException(
                "Local forwarder certificate trust is already attached.");
        }

        _core = core;
        _core.ServerCertificateErrorDetected += OnServerCertificateErrorDetected;
    }

    private void OnServerCertificateErrorDetected(
        object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
    {
        if (!_policy.Allows(e.RequestUri))
        {
            _logger.Warning(
                "Local forwarder certificate rejected: {Uri}",
                RedactUrl(e.RequestUri));
            // Returning without setting e.Action leaves WebView2's default handling in place for
            // the certificate error.
            return;
        }

        e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
        _logger.Information(
            "Local forwarder certificate allowed: {Uri}",
            RedactUrl(e.RequestUri));
    }

    /// <summary>
    /// Repeated calls are harmless. Because _core is reset to null, Attach can succeed again
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_core is not null)
        {
            _core.ServerCertificateErrorDetected -= OnServerCertificateErrorDetected;
            _core = null;
        }
    }

    private static string RedactUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return "[invalid-url]";
        }

        return uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath;
    }
}
