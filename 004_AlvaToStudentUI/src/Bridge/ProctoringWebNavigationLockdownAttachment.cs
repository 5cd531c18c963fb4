/*
 * Hooks a WebView2 core so that navigations and new-window requests are decided by
 * ProctoringWebNavigationPolicy. Blocked targets are cancelled or suppressed, reported, logged,
 * and then redirected or replaced with a built-in blocked page. Attach hooks the core events and
 * also calls Start. Start opens a pipe subscription whose web-policy events update the policy and
 * then recheck the page already shown. Optional delegates replace reading the current URL,
 * navigating and showing the blocked page; without them the attached core is used. Dispose ends
 * the subscription and unhooks the events.
 */
using System.Runtime.Versioning;
using AlvaTo.Common.Ipc;
using AlvaTo.Student.UI.Bootstrap;
using Microsoft.Web.WebView2.Core;
using Serilog;

namespace AlvaTo.Student.UI.Bridge;

[SupportedOSPlatform("windows")]
internal sealed class ProctoringWebNavigationLockdownAttachment : IDisposable
{
    /// <summary>
    /// Static page rendered when a blocked page has no redirect target and no custom blocked-page
    /// delegate was supplied.
    /// </summary>
    private const string BlockedDocumentHtml = """
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>AlvaTo</title>
  <style>
    html,body{height:100%;margin:0;background:#111827;color:#f9fafb;font-family:Segoe UI,Arial,sans-serif}
    main{height:100%;display:grid;place-items:center;text-align:center;padding:24px;box-sizing:border-box}
    h1{font-size:22px;font-weight:700;margin:0 0 8px}
    p{font-size:14px;line-height:1.5;color:#d1d5db;margin:0}
  </style>
</head>
<body><main><section><h1>AlvaTo</h1><p>Page unavailable during proctoring.</p></section></main></body>
</html>
""";

    private readonly ProctoringWebNavigationPolicy _policy;
    private readonly IPipeClient _pipeClient;
    private readonly IProctoringWebNavigationViolationReporter _violationReporter;
    private readonly ILogger _logger;
    private readonly Func<Uri?>? _currentUriProvider;
    private readonly Action<Uri>? _navigateCurrentView;
    private readonly Action? _showBlockedDocument;
    /// <summary>
    /// Set only by Attach. When only Start is used it stays null, and the _core? fallbacks then do
    /// nothing.
    /// </summary>
    private CoreWebView2? _core;
    private ConnectionScopedPolicySubscription? _subscription;
    private bool _disposed;

    public ProctoringWebNavigationLockdownAttachment(
        ProctoringWebNavigationPolicy policy,
        IPipeClient pipeClient,
        ILogger logger,
        IProctoringWebNavigationViolationReporter? violationReporter = null,
        Func<Uri?>? currentUriProvider = null,
        Action<Uri>? navigateCurrentView = null,
        Action? showBlockedDocument = null)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Without an injected reporter, one is built over the same pipe client and logger.
        _violationReporter = violationReporter ?? new ProctoringWebNavigationViolationReporter(pipeClient, logger);
        _currentUriProvider = currentUriProvider;
        _navigateCurrentView = navigateCurrentView;
        _showBlockedDocument = showBlockedDocument;
    }

    public void Attach(CoreWebView2 core)
    {
        ArgumentNullException.ThrowIfNull(core);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_core is not null)
        {
            throw new InvalidOperationException("Already attached.");
        }

        _core = core;
        _core.NavigationStarting += OnNavigationStarting;
        _core.NewWindowRequested += OnNewWindowRequested;
        // The subscription gets the dispatcher of the thread calling Attach. Because Start throws
        // if already started, a caller using Attach must not also call Start.
        Start(new DispatcherUiDispatcher(System.Windows.Threading.Dispatcher.CurrentDispatcher));
    }

    public void Start(IUiDispatcher dispatcher, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_subscription is not null)
        {
            throw new InvalidOperationException("Already started.");
        }

        // The subscription receives HandleIpcEvent plus the policy's Release and ReplaceConnection
        // methods. When it invokes them is decided by that class.
        _subscription = new ConnectionScopedPolicySubscription(
            _pipeClient,
            dispatcher,
            HandleIpcEvent,
            _policy.Release,
            timeProvider,
            _policy.ReplaceConnection);
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // A URI that cannot be parsed as absolute is let through without a decision.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target))
        {
            return;
        }

        var decision = DecideAndReportNavigation(target);
        if (decision.Allowed)
        {
            return;
        }

        // The original navigation is cancelled first. A redirect then starts a separate
        // navigation, and without one the page simply stays where it was.
        e.Cancel = true;
        LogBlockedNavigation(target, decision);

        if (decision.RedirectTo is not null)
        {
            NavigateTo(decision.RedirectTo);
        }
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // An unparsable new-window target is suppressed only while proctoring is active; otherwise
        // WebView2 handles it as usual.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target))
        {
            if (_policy.IsProctoringActive)
            {
                e.Handled = true;
            }

            return;
        }

        // Null means proctoring is inactive, so the default new-window behaviour is left alone.
        var decision = HandleNewWindowTarget(target);
        if (decision is null)
        {
            return;
        }

        // Marking the event handled stops any new window. An allowed target is opened in the
        // current view instead.
        e.Handled = true;
        if (decision.Allowed)
        {
            NavigateTo(target);
            return;
        }

        LogBlockedNavigation(target, decision);
        if (decision.RedirectTo is not null)
        {
            NavigateTo(decision.RedirectTo);
            return;
        }

        ShowBlockedDocument();
    }

    internal ProctoringNavigationDecision? HandleNewWindowTarget(Uri target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Outside proctoring there is no decision and nothing is reported.
        return _policy.IsProctoringActive ? DecideAndReportNavigation(target) : null;
    }

    internal void HandleIpcEvent(RpcEnvelope value)
    {
        // Only the three method names in IsWebPolicyEvent reach the policy; other events are
        // ignored.
        if (!IsWebPolicyEvent(value.Method))
        {
            return;
        }

        _policy.HandleIpcEvent(value);
        // After a policy change, the page already shown is rechecked, because a previously allowed
        // page may now be blocked.
        EnforceCurrentNavigation();
    }

    /// <summary>
    /// Returns null when no current URI can be read, and otherwise the decision. Because an already
    /// loaded page cannot be cancelled, a blocked page with no redirect is replaced by the blocked
    /// document.
    /// </summary>
    internal ProctoringNavigationDecision? EnforceCurrentNavigation()
    {
        var current = GetCurrentUri();
        if (current is null)
        {
            return null;
        }

        var decision = DecideAndReportNavigation(current);
        if (decision.Allowed)
        {
            return decision;
        }

        LogBlockedNavigation(current, decision);
        if (decision.RedirectTo is not null)
        {
            NavigateTo(decision.RedirectTo);
        }
        else
        {
            ShowBlockedDocument();
        }

        return decision;
    }

    internal ProctoringNavigationDecision DecideAndReportNavigation(Uri target)
    {
        ArgumentNullException.ThrowIfNull(target);
        var decision = _policy.DecideNavigation(target);
        if (!decision.Allowed)
        {
            // The report task is not awaited, so the navigation handler is not delayed, and its
            // outcome is not observed here.
            _violationReporter.ReportBlockedNavigationAsync(target, decision, CancellationToken.None);
        }

        return decision;
    }

    /// <summary>
    /// The injected provider takes precedence over the core's Source. Any exception is logged at
    /// debug level and treated as no URI.
    /// </summary>
    private Uri? GetCurrentUri()
    {
        try
        {
            if (_currentUriProvider is not null)
            {
                return _currentUriProvider();
            }

            return Uri.TryCreate(_core?.Source, UriKind.Absolute, out var source) ? source : null;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "ProctoringWebNavigationLockdownAttachment current URL read failed.");
            return null;
        }
    }

    /// <summary>
    /// Failures are logged rather than thrown, so the WebView2 event handlers that call this do not
    /// throw.
    /// </summary>
    private void NavigateTo(Uri target)
    {
        try
        {
            if (_navigateCurrentView is not null)
            {
                _navigateCurrentView(target);
                return;
            }

            _core?.Navigate(target.AbsoluteUri);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "ProctoringWebNavigationLockdownAttachment redirect failed.");
        }
    }

    private void ShowBlockedDocument()
    {
        try
        {
            if (_showBlockedDocument is not null)
            {
                _showBlockedDocument();
                return;
            }

            _core?.NavigateToString(BlockedDocumentHtml);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "ProctoringWebNavigationLockdownAttachment blocked document render failed.");
        }
    }

    /// <summary>
    /// The log carries sanitized summaries from ProctoringNavigationLogSummary instead of the raw
    /// target and redirect URIs.
    /// </summary>
    private void LogBlockedNavigation(Uri target, ProctoringNavigationDecision decision)
    {
        var targetSummary = ProctoringNavigationLogSummary.From(target);
        var redirectSummary = decision.RedirectTo is null
            ? null
            : ProctoringNavigationLogSummary.From(decision.RedirectTo);
        _logger.Information(
            "proctoring WebView navigation blocked reason={Reason} target={Target} redirect={Redirect}",
            decision.Reason,
            targetSummary,
            redirectSummary);
    }

    private static bool IsWebPolicyEvent(string method)
    {
        return string.Equals(method, "proctoring.web-control.changed", StringComparison.Ordinal)
            || string.Equals(method, "mode.changed", StringComparison.Ordinal)
            || string.Equals(method, "policy.updated", StringComparison.Ordinal);
    }

    /// <summary>
    /// Repeated calls do nothing. The subscription is disposed before the events are unhooked, and
    /// each step has its own catch so that one failure does not skip the other.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            _subscription?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "ProctoringWebNavigationLockdownAttachment subscription dispose failed.");
        }

        if (_core is not null)
        {
            try
            {
                _core.NavigationStarting -= OnNavigationStarting;
                _core.NewWindowRequested -= OnNewWindowRequested;
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "ProctoringWebNavigationLockdownAttachment detach failed.");
            }
        }
    }
}

/// <summary>
/// Produces log text for a URI. A non-http(s) URI gives only its scheme, for example "file:". An
/// http(s) URI gives its origin without user info plus a redacted path. The query and fragment are
/// never included because only AbsolutePath is used.
/// </summary>
internal static class ProctoringNavigationLogSummary
{
    public static string From(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);

        if (!IsHttpOrHttps(uri))
        {
            return uri.Scheme + ":";
        }

        return ProctoringUriPrivacy.OriginWithoutUserInfo(uri) + NormalizePath(uri.AbsolutePath);
    }

    private static bool IsHttpOrHttps(Uri uri)
    {
        return ProctoringUriPrivacy.IsHttpOrHttps(uri);
    }

    /// <summary>
    /// A blank path, or a null result from the redactor, becomes "/".
    /// </summary>
    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "/";
        }

        return AlvaTo.Common.Text.UrlPathTelemetryRedactor.RedactSensitiveSegments(path) ?? "/";
    }
}
