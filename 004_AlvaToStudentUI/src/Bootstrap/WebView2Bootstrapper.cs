using System.Runtime.Versioning;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Serilog;

namespace AlvaTo.Student.UI.Bootstrap;

/// <summary>
/// Creates the WebView2 environment with the configured user data folder and waits until the
/// control's CoreWebView2 exists.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WebView2Bootstrapper
{
    private readonly ILogger _logger;

    public WebView2Bootstrapper(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <summary>Must run on the control's UI thread; the token bounds the wait.</summary>
    public async Task InitializeAsync(WebView2 webView, UiConfig config, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(webView);
        ArgumentNullException.ThrowIfNull(config);
        Directory.CreateDirectory(config.WebViewCachePath);
        var environment = await CoreWebView2Environment
            .CreateAsync(browserExecutableFolder: null, userDataFolder: config.WebViewCachePath)
            .WaitAsync(ct)
            .ConfigureAwait(true);
        await webView.EnsureCoreWebView2Async(environment).WaitAsync(ct).ConfigureAwait(true);
        _logger.Information(
            "WebView2 준비 완료 version={Version} userData={UserData}",
            environment.BrowserVersionString,
            config.WebViewCachePath);
    }
}
