/*
 * Connects a PermissionPolicy to one WebView2's PermissionRequested event. It maps each request's
 * kind, parses its URI, asks the policy, logs the origin host with the decision, and writes Allow
 * or Deny into the event state. Attach is allowed once per instance, and after Dispose it throws
 * ObjectDisposedException.
 */
using System.Runtime.Versioning;
using Microsoft.Web.WebView2.Core;
using Serilog;

namespace AlvaTo.Student.UI.Bridge;

[SupportedOSPlatform("windows")]
public sealed class PermissionPolicyAttachment : IDisposable
{
    private readonly PermissionPolicy _policy;
    private readonly ILogger _logger;
    private CoreWebView2? _core;
    private bool _disposed;

    public PermissionPolicyAttachment(PermissionPolicy policy, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(logger);
        _policy = policy;
        _logger = logger;
    }

    public void Attach(CoreWebView2 core)
    {
        ArgumentNullException.ThrowIfNull(core);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_core is not null) throw new InvalidOperationException("Already attached.");

        _core = core;
        _core.PermissionRequested += OnPermissionRequested;
    }

    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        var kind = PermissionPolicy.MapKind(e.PermissionKind);
        Uri? origin = null;
        // A URI that fails to parse leaves origin null, which Decide always turns into Deny.
        try { origin = new Uri(e.Uri); } catch (UriFormatException) { }

        var decision = _policy.Decide(kind, origin);
        _logger.Information(
            "permission {Kind} for {Origin} -> {Decision}",
            kind,
            origin?.Host ?? "(invalid-uri)",
            decision);

        // Any decision value other than Allow or Deny leaves e.State untouched, so WebView2's
        // default handling applies.
        switch (decision)
        {
            case PermissionDecision.Allow:
                e.State = CoreWebView2PermissionState.Allow;
                break;
            case PermissionDecision.Deny:
                e.State = CoreWebView2PermissionState.Deny;
                break;
        }
    }

    /// <summary>
    /// _disposed is set before detaching, so a repeat call returns at once. A failed unsubscribe is
    /// logged at debug level and not rethrown.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_core is not null)
        {
            try { _core.PermissionRequested -= OnPermissionRequested; }
            catch (Exception ex) { _logger.Debug(ex, "PermissionPolicyAttachment detach failed."); }
        }
    }
}
