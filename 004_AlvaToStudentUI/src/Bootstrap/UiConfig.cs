using AlvaTo.Common.Configuration;

namespace AlvaTo.Student.UI.Bootstrap;

/// <summary>
/// UI 시작 옵션을 정적으로 표현한다.
/// 솔루션 기본 환경변수 이름은 <c>ALVATO_UI_SOURCE</c>, <c>ALVATO_UI_WEBVIEW_USER_DATA</c>,
/// <c>ALVATO_UI_FULLSCREEN</c> 을 사용한다.
/// 로컬 포워더 후보 URL 은 <c>ALVATO_UI_LOCAL_FORWARDER_TRUST_ORIGINS</c>,
/// <c>ALVATO_MEDIA_SERVER_LOCAL_FORWARDER_URLS</c>,
/// <c>ALVATO_WINDOWS_LOCAL_FORWARDER_EXPECTED_URLS</c> / <c>ALVATO_WINDOWS_LOCAL_FORWARDER_EXPECTED_URL</c>,
/// <c>NEXT_PUBLIC_FOCUSTIME_LOCAL_FORWARDER_URLS</c> / <c>NEXT_PUBLIC_FOCUSTIME_LOCAL_FORWARDER_URL</c>
/// 에서 읽어 UI trust policy 에 넘긴다.
/// </summary>
public sealed record UiConfig
{
    /// <summary>
    /// Resolved once at type initialization; used only when ALVATO_UI_SOURCE is unset, an empty
    /// value is passed on to the Uri constructor as is.
    /// </summary>
    public static readonly string DefaultSource = NativeClientEnvironment.Current.StudentWebUrl;

    public const string LocalForwarderTrustOriginsEnvVar = "ALVATO_UI_LOCAL_FORWARDER_TRUST_ORIGINS";
    public const string ServiceLocalForwarderUrlsEnvVar = "ALVATO_MEDIA_SERVER_LOCAL_FORWARDER_URLS";
    public const string WebLocalForwarderUrlsEnvVar = "NEXT_PUBLIC_FOCUSTIME_LOCAL_FORWARDER_URLS";
    public const string WebLocalForwarderUrlEnvVar = "NEXT_PUBLIC_FOCUSTIME_LOCAL_FORWARDER_URL";
    public const string WindowsLocalForwarderExpectedUrlsEnvVar = "ALVATO_WINDOWS_LOCAL_FORWARDER_EXPECTED_URLS";
    public const string WindowsLocalForwarderExpectedUrlEnvVar = "ALVATO_WINDOWS_LOCAL_FORWARDER_EXPECTED_URL";

    public UiConfig(
        Uri WebViewSource,
        string WebViewCachePath,
        bool StartFullScreen,
        LocalForwarderTrustPolicy LocalForwarderTrustPolicy)
    {
        this.WebViewSource = WebViewSource;
        this.WebViewCachePath = WebViewCachePath;
        this.StartFullScreen = StartFullScreen;
        this.LocalForwarderTrustPolicy = LocalForwarderTrustPolicy;
        // Starts empty so a directly constructed config never exposes a null list; FromEnvironment
        // overrides it through the init setter.
        LocalForwarderCandidateUrls = [];
    }

    public Uri WebViewSource { get; init; }

    public string WebViewCachePath { get; init; }

    public bool StartFullScreen { get; init; }

    public LocalForwarderTrustPolicy LocalForwarderTrustPolicy { get; init; }

    /// <summary>
    /// 시작 환경변수로 주입된 로컬 포워더 후보 목록.
    /// 실제 동적 trust 판단은 LocalForwarderTrustPolicy 가 담당한다.
    /// </summary>
    public IReadOnlyList<string> LocalForwarderCandidateUrls { get; init; }

    /// <summary>
    /// Deconstructs only the four constructor values; LocalForwarderCandidateUrls is not part of
    /// the tuple.
    /// </summary>
    public void Deconstruct(
        out Uri WebViewSource,
        out string WebViewCachePath,
        out bool StartFullScreen,
        out LocalForwarderTrustPolicy LocalForwarderTrustPolicy)
    {
        WebViewSource = this.WebViewSource;
        WebViewCachePath = this.WebViewCachePath;
        StartFullScreen = this.StartFullScreen;
        LocalForwarderTrustPolicy = this.LocalForwarderTrustPolicy;
    }

    public static UiConfig FromEnvironment()
    {
        var source = Environment.GetEnvironmentVariable("ALVATO_UI_SOURCE") ?? DefaultSource;
        var userData = Environment.GetEnvironmentVariable("ALVATO_UI_WEBVIEW_USER_DATA");
        // Whitespace-only counts as unset, so the WebView2 profile falls back to
        // LocalApplicationData\AlvaTo\WebView2.
        if (string.IsNullOrWhiteSpace(userData))
        {
            userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AlvaTo",
                "WebView2");
        }

        // Only the exact string "1" enables full screen; "true" or " 1" leave it off.
        var fullscreen = Environment.GetEnvironmentVariable("ALVATO_UI_FULLSCREEN") == "1";
        // Materialized once so the policy and the exposed candidate list see the same snapshot of
        // the environment.
        var forwarderCandidates = ReadLocalForwarderCandidateUrls().ToArray();
        var forwarderPolicy = new LocalForwarderTrustPolicy(forwarderCandidates);
        return new UiConfig(
            new Uri(source),
            userData,
            fullscreen,
            forwarderPolicy)
        {
            LocalForwarderCandidateUrls = forwarderCandidates
        };
    }

    /// <summary>
    /// Order here is the order candidates appear in the list; unset variables arrive as null and
    /// are passed to SplitOrigins as is.
    /// </summary>
    private static IEnumerable<string> ReadLocalForwarderCandidateUrls() =>
        new[]
            {
                Environment.GetEnvironmentVariable(LocalForwarderTrustOriginsEnvVar),
                Environment.GetEnvironmentVariable(ServiceLocalForwarderUrlsEnvVar),
                Environment.GetEnvironmentVariable(WindowsLocalForwarderExpectedUrlsEnvVar),
                Environment.GetEnvironmentVariable(WindowsLocalForwarderExpectedUrlEnvVar),
                Environment.GetEnvironmentVariable(WebLocalForwarderUrlsEnvVar),
                Environment.GetEnvironmentVariable(WebLocalForwarderUrlEnvVar)
            }
            .SelectMany(LocalForwarderTrustPolicy.SplitOrigins);
}
