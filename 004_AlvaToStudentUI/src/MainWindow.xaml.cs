/*
 * Hosts the student UI's WebView2 and wires native bridges and lockdown handlers onto it once the
 * window has loaded. OnLoaded initializes the WebView2 core and then attaches certificate trust,
 * the cAPI host object, the security attachments and the fpHost channel. It may then run a
 * permission smoke probe, and otherwise navigates to the configured source and starts the token
 * harvester and the analysis pump. The _kioskActive flag drives both the closing guard and the
 * undoing of minimize. OnClosed releases each attachment and clears its field, wrapping most
 * disposals in their own try.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Serilog.Core;
using AlvaTo.Common.Bridge;
using AlvaTo.Common.Ipc;
using AlvaTo.Common.Logging;
using AlvaTo.Student.UI.Analysis;
using AlvaTo.Student.UI.Bootstrap;
using AlvaTo.Student.UI.Bridge;
using AlvaTo.Student.UI.Lockdown;

namespace AlvaTo.Student.UI;

[SupportedOSPlatform("windows5.1.2600")]
public partial class MainWindow : Window, IMainWindow
{
    private readonly UiConfig _config;
    private readonly WebView2Bootstrapper _bootstrapper;
    private readonly Logger _logger;
    /// <summary>
    /// Null when no IPC provider is supplied; cAPI injection and the token harvester then skip,
    /// while the fpHost path falls back to NullPipeClient.
    /// </summary>
    private readonly Func<IPipeClient>? _pipeClientProvider;
    /// <summary>
    /// Built once in the constructor and shared by SetCheckinRecovery and the navigation lockdown
    /// attachment, so recovery state set here reaches the attached handler.
    /// </summary>
    private readonly ProctoringWebNavigationPolicy _proctoringWebNavigationPolicy;

    private WebViewSessionTokenHarvester? _tokenHarvester;
    private FpHostChannel? _fpHostChannel;
    private PermissionPolicyAttachment? _permissionPolicyAttachment;
    private WebViewLockdownAttachment? _webViewLockdownAttachment;
    private ProctoringWebNavigationLockdownAttachment? _proctoringWebNavigationLockdownAttachment;
    private LocalForwarderCertificateTrustAttachment? _localForwarderCertificateTrustAttachment;
    private ProctoringAnalysisPump? _analysisPump;
    /// <summary>
    /// Set by EnterKiosk, cleared by ExitKiosk and OnClosed; read by the closing guard and the
    /// state-changed handler.
    /// </summary>
    private bool _kioskActive;
    /// <summary>
    /// Limits the blocked-close log to one entry per kiosk session; EnterKiosk resets it.
    /// </summary>
    private bool _kioskCloseBlockLogged;
    /// <summary>
    /// Null when FromEnvironment yields no probe; every use is null-conditional or null-checked, so
    /// normal runs skip all status recording.
    /// </summary>
    private readonly StudentNavigationSmokeProbe? _navigationSmoke = StudentNavigationSmokeProbe.FromEnvironment();
    /// <summary>
    /// Its Snapshot is handed to cAPI, the fpHost channel, the permission policy and the smoke
    /// probe; the fpHost channel feeds updates back through ApplyMediaControlPolicy and
    /// ApplyConsentSnapshot.
    /// </summary>
    private readonly NativeMediaControlPolicyState _nativePolicyState = new(
        FpHostInfo.CreateDefault(NativeClientIdentity.FromAssembly(typeof(MainWindow).Assembly)));

    /// <summary>
    /// Builds config from the environment and a "ui" logger, with no pipe provider.
    /// </summary>
    public MainWindow()
        : this(UiConfig.FromEnvironment(), SerilogBootstrap.Configure("ui"))
    {
    }

    internal MainWindow(UiConfig config, Logger logger)
        : this(config, logger, pipeClientProvider: null)
    {
    }

    /// <summary>
    /// Only event subscriptions happen here; all WebView2 work waits for Loaded, because
    /// CoreWebView2 exists only after the bootstrapper initializes it. A null config or logger
    /// throws ArgumentNullException.
    /// </summary>
    internal MainWindow(UiConfig config, Logger logger, Func<IPipeClient>? pipeClientProvider)
    {
        InitializeComponent();
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _proctoringWebNavigationPolicy = new ProctoringWebNavigationPolicy(_config.WebViewSource);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _bootstrapper = new WebView2Bootstrapper(logger);
        _pipeClientProvider = pipeClientProvider;
        Loaded += OnLoaded;
        StateChanged += OnStateChanged;
        // 키오스크 활성 중 창 닫기(Alt+F4/Shutdown/코드)를 프레임워크 레벨에서 거부한다.
        // 비활성 상태에서는 정상 종료.
        Closing += OnClosingGuard;
        Closed += OnClosed;
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // kiosk 중 최소화를 막고 최대화로 되돌린다.
        if (_kioskActive && WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    /// <summary>
    /// Every step shares one 15-second token, so bootstrap, the fpHost attach and the smoke probe
    /// must finish within that budget together. Handlers and attachments are wired before Source is
    /// set, so the first navigation already passes through them. Any exception ends in the catch
    /// below.
    /// </summary>
    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            _navigationSmoke?.RecordStatus("Loaded");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await _bootstrapper.InitializeAsync(WebHost, _config, cts.Token).ConfigureAwait(true);
            _navigationSmoke?.RecordStatus("CoreWebView2Ready");
            WebHost.CoreWebView2.NavigationStarting += OnNavigationStarting;
            WebHost.CoreWebView2.NavigationCompleted += OnNavigationCompleted;

            // Skipped if already attached.
            TryAttachLocalForwarderCertificateTrust();

            // A failure here is only logged, so loading continues.
            TryInjectCApiHostObject();
            // An exception from the security attachments inside this call escapes to the catch
            // below and aborts loading; fpHost channel failures only log.
            await TryAttachFpHostBridgeAsync(cts.Token).ConfigureAwait(true);
            // True means the smoke probe has already requested shutdown, so navigation, the
            // harvester and the pump are skipped.
            if (await TryRunPolicyPermissionSmokeAsync(cts.Token).ConfigureAwait(true)) return;
            _logger.Information("WebView2 Source 설정: {Uri}", _config.WebViewSource);
            _navigationSmoke?.RecordStatus($"Navigating:{_config.WebViewSource}");
            WebHost.Source = _config.WebViewSource;
            // May be a no-op if the pipe provider returns null; EnsureTokenHarvesterStarted allows
            // a later retry.
            TryStartTokenHarvester();
            // Keeps a single pump if Loaded runs more than once.
            if (_analysisPump == null)
            {
                // The factory clears AnalysisSurface before adding a fresh 1×1 non-focusable
                // WebView2, so each call replaces the previous hidden view instead of stacking
                // them.
                _analysisPump = new ProctoringAnalysisPump(() =>
                {
                    AnalysisSurface.Children.Clear();
                    var child = new Microsoft.Web.WebView2.Wpf.WebView2
                    {
                        Width = 1,
                        Height = 1,
                        Focusable = false,
                    };
                    AnalysisSurface.Children.Add(child);
                    return new LocalVisionAnalyzer(child, null);
                }, _logger, "alvato.analysis.v1");
                _analysisPump.Start();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "WebView2 초기화 실패");
            _navigationSmoke?.RecordStatus($"InitializationFailed:{ex.GetType().Name}:{ex.Message}");
            // With an exit-on-navigation probe, the process ends with code 3 instead of showing a
            // dialog.
            if (_navigationSmoke?.ExitOnNavigationComplete == true)
            {
                Application.Current.Shutdown(3);
                return;
            }
            MessageBox.Show($"AlvaTo 초기화 실패:\n{ex.Message}", "AlvaTo",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    private void OnNavigationStarting(object? sender,
        Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs navArgs)
    {
        _logger.Information("Navigation 시작: {Uri}", navArgs.Uri);
        _navigationSmoke?.RecordStatus($"NavigationStarting:{navArgs.Uri}");
    }

    /// <summary>
    /// The DOM snapshot runs only when a probe is present; a failed snapshot is recorded as status
    /// and not rethrown.
    /// </summary>
    private async void OnNavigationCompleted(object? sender,
        Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs navArgs)
    {
        _logger.Information(
            "Navigation 완료: success={Success} httpStatus={Status} error={Error}",
            navArgs.IsSuccess, navArgs.HttpStatusCode, navArgs.WebErrorStatus);
        _navigationSmoke?.RecordStatus(
            $"NavigationCompleted:IsSuccess={navArgs.IsSuccess}:Status={navArgs.HttpStatusCode}:Error={navArgs.WebErrorStatus}");
        if (_navigationSmoke is not null && WebHost.CoreWebView2 is not null)
        {
            try
            {
                var snapshot = await WebHost.CoreWebView2
                    .ExecuteScriptAsync(StudentWebViewDomSnapshotScript.Build(300))
                    .ConfigureAwait(true);
                _navigationSmoke.RecordStatus($"DomSnapshot:{snapshot}");
            }
            catch (Exception ex)
            {
                _navigationSmoke.RecordStatus($"DomSnapshotFailed:{ex.GetType().Name}:{ex.Message}");
            }
        }
        // Exit code 0 only for a successful navigation; failed navigations leave the app running.
        if (_navigationSmoke?.ExitOnNavigationComplete == true && navArgs.IsSuccess)
        {
            Application.Current.Shutdown(0);
        }
    }

    /// <summary>
    /// 시험감독(키오스크) 모드 진입. 활성화 중 창 닫기·최소화가 차단된다.
    /// </summary>
    public void EnterKiosk()
    {
        // A repeat call returns early, so the controller is not re-entered and the log flag is not
        // reset mid-session.
        if (_kioskActive) return;
        _kioskActive = true;
        _kioskCloseBlockLogged = false;
        KioskController.EnterKiosk(new WindowKioskAdapter(this));
    }

    /// <summary>시험감독 모드 해제.</summary>
    public void ExitKiosk()
    {
        // No early return here: the controller is called even when kiosk mode was not active.
        _kioskActive = false;
        KioskController.ExitKiosk(new WindowKioskAdapter(this));
    }

    private void OnClosingGuard(object? sender, CancelEventArgs e)
    {
        // When the policy does not ask for cancelling, closing proceeds normally.
        if (!KioskCloseGuardPolicy.ShouldCancelClosing(_kioskActive)) return;

        e.Cancel = true;
        // Only the first blocked attempt per kiosk session is logged; later attempts are cancelled
        // silently.
        if (!_kioskCloseBlockLogged)
        {
            _kioskCloseBlockLogged = true;
            _logger.Information("시험감독 중 창 닫기 시도 차단");
        }
    }

    /// <summary>UI 프로세스가 소유한 WebView2를 지정한 URL로 이동시킨다.</summary>
    public void NavigateTo(Uri target)
    {
        ArgumentNullException.ThrowIfNull(target);
        WebHost.Source = target;
    }

    /// <summary>설정된 WebView URL.</summary>
    public Uri ConfiguredSource => _config.WebViewSource;

    /// <summary>체크인 복구 상태를 내비게이션 정책에 전달한다.</summary>
    public void SetCheckinRecovery(bool recovering)
    {
        _proctoringWebNavigationPolicy.SetCheckinRecovery(recovering);
    }

    /// <summary>
    /// C# 측 cAPI HostObject 를 AddHostObjectToScript 로 연다.
    /// </summary>
    private void TryInjectCApiHostObject()
    {
        if (_pipeClientProvider is null)
        {
            _logger.Debug("MainWindow: pipeClientProvider null — cAPI 주입 건너뜀.");
            return;
        }

        try
        {
            // A provider that returns null gets a NullPipeClient, so cAPI is still exposed, but
            // its commands fail with "pipe not connected".
            var pipe = _pipeClientProvider() ?? new NullPipeClient();
            var cApi = new CApi(pipe, _nativePolicyState.Snapshot, _logger);
            // "cAPI" is the name under which page script reaches this object.
            WebHost.CoreWebView2.AddHostObjectToScript("cAPI", cApi);
            _logger.Information("cAPI HostObject 주입 완료 (setAuthToken/clearAuthToken 용, 레거시 shim 포함).");
        }
        catch (Exception ex)
        {
            // WebView2 이슈는 치명적 아님 — Token harvester 는 result polling 으로 백업됨.
            _logger.Warning(ex, "cAPI 주입 실패 — Harvester polling 이 백업 경로로 작동.");
        }
    }

    /// <summary>
    /// fpHost HostObject 를 WebView2 script 에 연다.
    /// </summary>
    private async Task TryAttachFpHostBridgeAsync(CancellationToken ct)
    {
        // Unlike cAPI injection, this runs even without a provider and uses NullPipeClient.
        var pipe = _pipeClientProvider?.Invoke() ?? new NullPipeClient();
        // Called outside the try: a failure here has already cleaned up the attachments and
        // rethrows, so it aborts OnLoaded rather than just being logged.
        TryAttachNativeWebViewSecurityAttachments(pipe);
        try
        {
            // The callbacks let the channel push media policy and consent into _nativePolicyState
            // and runtime trust origins into the config.
            _fpHostChannel = new FpHostChannel(
                pipe,
                _nativePolicyState.Snapshot,
                _logger,
                _nativePolicyState.ApplyMediaControlPolicy,
                AddLocalForwarderTrustOrigins,
                _nativePolicyState.ApplyConsentSnapshot);
            await _fpHostChannel.AttachAsync(WebHost.CoreWebView2, ct).ConfigureAwait(true);
            _logger.Information("fpHost bridge 및 WebView2 permission policy 연결 완료.");
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "fpHost bridge 연결 실패 — cAPI/token harvester 경로만 사용.");
            // The channel is cleared so the smoke probe sees null and throws instead of using a
            // half-attached channel.
            _fpHostChannel?.Dispose();
            _fpHostChannel = null;
        }
    }

    /// <summary>
    /// 권한 정책·WebView 잠금·내비게이션 잠금을 연결한다. 실패하면 모두 정리한다.
    /// </summary>
    private void TryAttachNativeWebViewSecurityAttachments(IPipeClient pipe)
    {
        // If any of the three attaches throws, all three are disposed, including those already
        // attached, and the exception is rethrown.
        try
        {
            var permissionPolicy = new PermissionPolicy(_nativePolicyState.Snapshot, _logger);
            _permissionPolicyAttachment = new PermissionPolicyAttachment(permissionPolicy, _logger);
            _permissionPolicyAttachment.Attach(WebHost.CoreWebView2);
            _webViewLockdownAttachment = new WebViewLockdownAttachment(
                new WebViewLockdownState(),
                pipe,
                _logger);
            _webViewLockdownAttachment.Attach(WebHost.CoreWebView2);
            _proctoringWebNavigationLockdownAttachment = new ProctoringWebNavigationLockdownAttachment(
                _proctoringWebNavigationPolicy,
                pipe,
                _logger);
            _proctoringWebNavigationLockdownAttachment.Attach(WebHost.CoreWebView2);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "native WebView security attachment setup failed.");
            DisposeNativeWebViewSecurityAttachments();
            throw;
        }
    }

    /// <summary>
    /// Each disposal has its own try so that one failure does not skip the others; fields are
    /// nulled regardless.
    /// </summary>
    private void DisposeNativeWebViewSecurityAttachments()
    {
        try { _permissionPolicyAttachment?.Dispose(); }
        catch (Exception ex) { _logger.Debug(ex, "MainWindow: permission policy dispose failed."); }
        _permissionPolicyAttachment = null;
        try { _webViewLockdownAttachment?.Dispose(); }
        catch (Exception ex) { _logger.Debug(ex, "MainWindow: WebView lockdown dispose failed."); }
        _webViewLockdownAttachment = null;
        try { _proctoringWebNavigationLockdownAttachment?.Dispose(); }
        catch (Exception ex) { _logger.Debug(ex, "MainWindow: proctoring web navigation lockdown dispose failed."); }
        _proctoringWebNavigationLockdownAttachment = null;
    }

    private void TryAttachLocalForwarderCertificateTrust()
    {
        // Returns early when already attached, so a repeated Loaded does not register twice.
        if (_localForwarderCertificateTrustAttachment is not null) return;

        _localForwarderCertificateTrustAttachment = new LocalForwarderCertificateTrustAttachment(
            _config.LocalForwarderTrustPolicy,
            _logger);
        _localForwarderCertificateTrustAttachment.Attach(WebHost.CoreWebView2);
        _logger.Information(
            "Local forwarder certificate trust 활성화: {Origins}",
            string.Join(",", _config.LocalForwarderTrustPolicy.TrustedOrigins));
    }

    /// <summary>
    /// Handed to FpHostChannel as a callback. It passes the candidates to
    /// ReplaceRuntimeTrustedOrigins and returns the policy's full TrustedOrigins set, logging the
    /// candidate count, the runtime count and that set.
    /// </summary>
    private IReadOnlySet<string> AddLocalForwarderTrustOrigins(
        IReadOnlyList<string> origins)
    {
        var runtimeOriginCount = _config.LocalForwarderTrustPolicy.ReplaceRuntimeTrustedOrigins(origins);
        var trustedOrigins = _config.LocalForwarderTrustPolicy.TrustedOrigins;
        _logger.Information(
            "Local forwarder certificate trust runtime update: candidates={Candidates} runtimeOrigins={RuntimeOrigins} trustedOrigins={Origins}",
            origins.Count,
            runtimeOriginCount,
            string.Join(",", trustedOrigins));
        return trustedOrigins;
    }

    /// <summary>
    /// Triggered by a log-path environment variable; blank or missing returns false. True is
    /// returned only after a passing run that requested shutdown. Without an fpHost channel it
    /// throws, which OnLoaded catches.
    /// </summary>
    private async Task<bool> TryRunPolicyPermissionSmokeAsync(CancellationToken ct)
    {
        var logPath = Environment.GetEnvironmentVariable("ALVATO_UI_POLICY_PERMISSION_SMOKE_LOG");
        if (string.IsNullOrWhiteSpace(logPath)) return false;
        if (_fpHostChannel is null)
        {
            throw new InvalidOperationException("policy permission smoke requires fpHost bridge.");
        }

        var url = new Uri(_config.WebViewSource.GetLeftPart(UriPartial.Authority) + "/native-policy-smoke");
        var report = await PermissionPolicySmokeProbe.RunAsync(
            _fpHostChannel,
            _nativePolicyState.Snapshot,
            _logger,
            url,
            ct).ConfigureAwait(true);
        var directory = Path.GetDirectoryName(logPath);
        // A bare file name has no directory part, so nothing is created and the file goes to the
        // current directory.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(logPath, PermissionPolicySmokeProbe.ToJson(report), ct)
            .ConfigureAwait(true);
        _logger.Information(
            "policy permission smoke 완료 ok={Ok} log={Path}",
            report.Ok,
            logPath);
        // The report is written before this check, so a failing run still leaves its JSON on disk.
        if (!report.Ok) throw new InvalidOperationException("policy permission smoke failed.");
        // Only the exact value "1" exits; anything else continues normal startup.
        if (Environment.GetEnvironmentVariable("ALVATO_UI_POLICY_PERMISSION_SMOKE_EXIT") == "1")
        {
            Application.Current.Shutdown(0);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Token harvester 가 아직 없으면 시작을 시도한다. 이미 준비됐으면 no-op.
    /// </summary>
    internal void EnsureTokenHarvesterStarted()
    {
        // Entry point for a later retry, e.g. once IPC has connected after Loaded.
        if (_tokenHarvester is not null) return;
        TryStartTokenHarvester();
    }

    /// <summary>
    /// Token harvester 를 시작한다. 시작 조건(pipe, WebView2)이 미준비면 no-op 이다.
    /// </summary>
    private void TryStartTokenHarvester()
    {
        if (_tokenHarvester is not null) return;     // 이미 작동 중

        if (_pipeClientProvider is null)
        {
            _logger.Debug("MainWindow: pipeClientProvider 미제공 — token harvester 건너뜀.");
            return;
        }

        // The provider is called on each attempt; null means IPC is not ready yet.
        var pipe = _pipeClientProvider();
        if (pipe is null)
        {
            _logger.Debug("MainWindow: IPC 아직 준비 전 — token harvester 는 IPC 연결 후 재시도된다.");
            return;
        }

        if (WebHost.CoreWebView2 is null)
        {
            _logger.Debug("MainWindow: WebView2 준비 전 — token harvester 는 Loaded 에서 재시도된다.");
            return;
        }

        try
        {
            // Only the host is passed, without scheme or port.
            var trustedHost = _config.WebViewSource.Host;
            _tokenHarvester = new WebViewSessionTokenHarvester(
                WebHost.CoreWebView2,
                pipe,
                _logger,
                trustedHost);
            _tokenHarvester.Start();
            _logger.Information("token harvester 시작 trustedHost={Host}", trustedHost);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "MainWindow: token harvester 시작 실패 (무시).");
            // Cleared so that a later EnsureTokenHarvesterStarted can retry.
            _tokenHarvester = null;
        }
    }

    /// <summary>
    /// Kiosk is cleared first, then each component is disposed and its field nulled: pump, fpHost
    /// channel, the three security attachments, certificate trust and finally the harvester.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _kioskActive = false;
        _analysisPump?.Dispose();
        _analysisPump = null;
        try { _fpHostChannel?.Dispose(); }
        catch (Exception ex) { _logger.Debug(ex, "MainWindow: fpHost channel dispose 실패 (무시)."); }
        _fpHostChannel = null;
        try { _permissionPolicyAttachment?.Dispose(); }
        catch (Exception ex) { _logger.Debug(ex, "MainWindow: permission policy dispose 실패 (무시)."); }
        _permissionPolicyAttachment = null;
        try { _webViewLockdownAttachment?.Dispose(); }
        catch (Exception ex) { _logger.Debug(ex, "MainWindow: WebView lockdown dispose failed."); }
        _webViewLockdownAttachment = null;
        try { _proctoringWebNavigationLockdownAttachment?.Dispose(); }
        catch (Exception ex) { _logger.Debug(ex, "MainWindow: proctoring web navigation lockdown dispose failed."); }
        _proctoringWebNavigationLockdownAttachment = null;
        try { _localForwarderCertificateTrustAttachment?.Dispose(); }
        catch (Exception ex) { _logger.Debug(ex, "MainWindow: local forwarder certificate trust dispose 실패 (무시)."); }
        _localForwarderCertificateTrustAttachment = null;
        try { _tokenHarvester?.Dispose(); }
        catch (Exception ex) { _logger.Debug(ex, "MainWindow: token harvester dispose 실패 (무시)."); }
        _tokenHarvester = null;
    }

    /// <summary>
    /// Pipe 가 없을 때도 cAPI 주입이 가능하도록 쓰는 연결 없는 클라이언트.
    /// </summary>
    private sealed class NullPipeClient : IPipeClient
    {
        public bool IsConnected => false;
        public string? HandshakeNonce => null;
        public Task ConnectAsync(TimeSpan timeout, CancellationToken ct) => Task.CompletedTask;
        public Task SendNotifyAsync(string method, object? parameters, CancellationToken ct)
            => Task.CompletedTask;
        public Task<TResponse> SendCommandAsync<TResponse>(
            string method, object? parameters, TimeSpan timeout, CancellationToken ct)
            => Task.FromException<TResponse>(new InvalidOperationException("pipe not connected"));
        public IDisposable SubscribeEvents(IObserver<RpcEnvelope> observer)
            => new NoopDisposable();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        private sealed class NoopDisposable : IDisposable
        {
            public void Dispose() { }
        }
    }

}
