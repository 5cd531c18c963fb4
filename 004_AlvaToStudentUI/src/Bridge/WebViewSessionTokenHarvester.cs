using System.Runtime.Versioning;
using AlvaTo.Common.Ipc;
using Microsoft.Web.WebView2.Core;
using Serilog;

namespace AlvaTo.Student.UI.Bridge;

/// <summary>
/// Picks the session token out of page messages (<c>{"t": token}</c>, see
/// <see cref="SessionPayloadParser"/>) posted by the trusted host and hands each new token to the
/// service with auth.token.set. It backs up the page's own cAPI/fpHost token calls.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WebViewSessionTokenHarvester : IDisposable
{
    private readonly CoreWebView2 _core;
    private readonly IPipeClient _pipe;
    private readonly ILogger _logger;
    private readonly string _trustedHost;
    private string? _lastToken;
    private bool _started;
    private bool _disposed;

    public WebViewSessionTokenHarvester(CoreWebView2 core, IPipeClient pipe, ILogger logger, string trustedHost)
    {
        _core = core ?? throw new ArgumentNullException(nameof(core));
        _pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentException.ThrowIfNullOrWhiteSpace(trustedHost);
        _trustedHost = trustedHost;
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started) return;
        _started = true;
        _core.WebMessageReceived += OnWebMessageReceived;
    }

    /// <summary>Push for a new token, None for a repeated or missing one.</summary>
    internal SessionTokenAction Decide(string? token) =>
        token is not null && token != _lastToken ? SessionTokenAction.Push : SessionTokenAction.None;

    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Messages from any other host are never read as tokens.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source)
                || !string.Equals(source.Host, _trustedHost, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            var token = SessionPayloadParser.TryExtractToken(e.WebMessageAsJson);
            if (Decide(token) != SessionTokenAction.Push) return;
            _lastToken = token;
            await _pipe.SendNotifyAsync("auth.token.set", new { token }, CancellationToken.None).ConfigureAwait(true);
            _logger.Information("Session token harvested from {Host} (length={Length})", _trustedHost, token!.Length);
        }
        catch (Exception ex)
        {
            _lastToken = null;
            _logger.Warning("Session token harvest failed: {ErrorType}", ex.GetType().Name);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_started) _core.WebMessageReceived -= OnWebMessageReceived;
    }
}
