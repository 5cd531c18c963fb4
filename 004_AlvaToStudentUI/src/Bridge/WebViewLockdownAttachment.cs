using System.Runtime.Versioning;
using AlvaTo.Common.Ipc;
using AlvaTo.Student.UI.Bootstrap;
using Microsoft.Web.WebView2.Core;
using Serilog;

namespace AlvaTo.Student.UI.Bridge;

/// <summary>
/// Follows policy.changed on the service pipe and locks the WebView (developer tools, context
/// menu, downloads) while strict mode holds; the lock is released with the connection.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WebViewLockdownAttachment : IDisposable
{
    private readonly WebViewLockdownState _state;
    private readonly IPipeClient _pipeClient;
    private readonly ILogger _logger;
    private CoreWebView2? _core;
    private CoreTarget? _target;
    private ConnectionScopedPolicySubscription? _subscription;
    private bool _disposed;

    public WebViewLockdownAttachment(WebViewLockdownState state, IPipeClient pipeClient, ILogger logger)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Must be called on the UI thread, once.</summary>
    public void Attach(CoreWebView2 core)
    {
        ArgumentNullException.ThrowIfNull(core);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_core is not null) throw new InvalidOperationException("Already attached.");
        _core = core;
        _target = new CoreTarget(core);
        _core.DownloadStarting += OnDownloadStarting;
        _state.ApplyTo(_target);
        _subscription = new ConnectionScopedPolicySubscription(
            _pipeClient,
            new DispatcherUiDispatcher(System.Windows.Threading.Dispatcher.CurrentDispatcher),
            OnPolicyEvent,
            Release);
    }

    private void OnPolicyEvent(RpcEnvelope envelope)
    {
        if (envelope.Method != "policy.changed" || _target is null) return;
        if (!_state.UpdateFromPolicyEvent(envelope.Params)) return;
        _state.ApplyTo(_target);
        _logger.Information("WebView lockdown strict={Strict}", _state.IsStrict);
    }

    private void Release()
    {
        _state.Release();
        if (_target is not null) _state.ApplyTo(_target);
    }

    private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        if (_target?.AreDownloadsBlocked != true) return;
        e.Cancel = true;
        _logger.Information("WebView download blocked during lockdown");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _subscription?.Dispose();
        if (_core is not null) _core.DownloadStarting -= OnDownloadStarting;
    }

    /// <summary>The lockdown flags over one CoreWebView2's settings.</summary>
    private sealed class CoreTarget(CoreWebView2 core) : IWebViewLockdownTarget
    {
        public bool AreDevToolsEnabled
        {
            get => core.Settings.AreDevToolsEnabled;
            set => core.Settings.AreDevToolsEnabled = value;
        }

        public bool AreDefaultContextMenusEnabled
        {
            get => core.Settings.AreDefaultContextMenusEnabled;
            set => core.Settings.AreDefaultContextMenusEnabled = value;
        }

        public bool AreDownloadsBlocked { get; set; }
    }
}
