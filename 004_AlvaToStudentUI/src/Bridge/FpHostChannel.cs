/*
 * Connects a WebView2 page to a background service reached through an IPC pipe client, in both
 * directions. AttachAsync injects an embedded script bundle into every new document, hooks
 * WebMessageReceived and starts the pipe event subscriptions. Each page message is unwrapped,
 * routed by DispatchAsync to a handler that checks its parameters, and answered with a serialized
 * "res" envelope; handlers either answer locally or forward a command or notification to the
 * service. Service events pass through observers that each match one pipe method and call
 * FanOutToJs, which posts an "evt" envelope only when the page holds at least one token for that
 * topic, marshaled onto the dispatcher captured at attach. Local-forwarder trust is recomputed
 * from two shared fields, the candidate list and the route origin, and Dispose ends the
 * subscriptions and unhooks the page handler.
 */
using System.Text.Json;
using AlvaTo.Common.Bridge;
using AlvaTo.Common.Ipc;
using AlvaTo.Common.Media;
using Microsoft.Web.WebView2.Core;
using Serilog;
namespace AlvaTo.Student.UI.Bridge;

/// <summary>
/// WebView2 ↔ Service 파이프를 잇는 1회 fpHost 채널.
/// WebMessageReceived → dispatch, SubscribeEvents → webMessage push.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class FpHostChannel : IDisposable
{
    /// <summary>
    /// Reply sent to the page for every request; Kind is always "res". With the shared serializer
    /// options, null members are omitted, so success replies carry no code or message and error
    /// replies carry no result.
    /// </summary>
    private sealed record ResEnvelope(
        string Kind, string Id, bool Ok, object? Result,
        string? Code, string? Message);

    /// <summary>
    /// Event pushed to the page with Kind "evt"; Topic is the page-facing name (for example
    /// "policyChanged"), not the pipe method that produced it.
    /// </summary>
    private sealed record EvtEnvelope(
        string Kind, string Topic, JsonElement Payload);

    private readonly IPipeClient _pipeClient;
    /// <summary>
    /// Supplies current host info for fpHost.info and is the fallback whenever an optional updater
    /// below is null.
    /// </summary>
    private readonly Func<FpHostInfo> _hostInfoProvider;
    /// <summary>
    /// Optional; when null, media policy requests still succeed but report applied=false and return
    /// the unchanged current host info.
    /// </summary>
    private readonly Func<MediaControlPolicy, FpHostInfo>? _mediaPolicyUpdater;
    /// <summary>
    /// Receives the combined candidate and route origins and returns the set actually trusted; when
    /// null, every trust refresh yields an empty set.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, IReadOnlySet<string>>? _localForwarderTrustUpdater;
    /// <summary>
    /// Optional; when null, consent events are still logged and fanned out, using the current host
    /// info instead.
    /// </summary>
    private readonly Func<Consent, FpHostInfo>? _consentUpdater;
    private readonly ILogger _logger;

    // WebMessageReceived 핸들러가 도는 스레드(UI 스레드)
    private System.Windows.Threading.Dispatcher? _dispatcher;
    /// <summary>
    /// Origin taken from the latest route context; it is listed after the candidate origins when
    /// trust is recomputed, and is cleared when the route reports no forwarder or its URL fails the
    /// secure-candidate check.
    /// </summary>
    private string? _routeLocalForwarderOrigin;
    /// <summary>
    /// Non-null marks the channel as attached; fan-out and replies are skipped while it is null.
    /// </summary>
    private CoreWebView2? _core;
    private IDisposable? _policyChangedSubscription;
    private IDisposable? _behaviorEventSubscription;
    private IDisposable? _streamQualitySubscription;
    private IDisposable? _consentUpdatedSubscription;
    private IDisposable? _proctoringSeatClaimedSubscription;
    private IDisposable? _programConfigRefreshRequestedSubscription;
    private IDisposable? _checkinContextSubscription;

    // 토픽별 구독 토큰 목록
    private readonly object _subLock = new();
    /// <summary>
    /// Page-registered tokens per topic, keyed ordinally so topic names must match case exactly.
    /// Guarded by _subLock because the subscribe handlers change it while FanOutToJs reads it from
    /// observer callbacks.
    /// </summary>
    private readonly Dictionary<string, List<string>> _subscriberTokensByTopic = new(StringComparer.Ordinal);
    /// <summary>
    /// Last sanitized candidate list; each setLocalForwarderCandidates call replaces it wholesale
    /// rather than merging.
    /// </summary>
    private IReadOnlyList<string> _localForwarderCandidateOrigins = Array.Empty<string>();
    /// <summary>
    /// Makes StartServiceEventSubscriptions run once, whether reached through AttachAsync or called
    /// directly.
    /// </summary>
    private bool _serviceEventSubscriptionsStarted;
    private bool _disposed;

    public FpHostChannel(
        IPipeClient pipeClient,
        Func<FpHostInfo> hostInfoProvider,
        ILogger logger,
        Func<MediaControlPolicy, FpHostInfo>? mediaPolicyUpdater = null,
        Func<IReadOnlyList<string>, IReadOnlySet<string>>? localForwarderTrustUpdater = null,
        Func<Consent, FpHostInfo>? consentUpdater = null)
    {
        ArgumentNullException.ThrowIfNull(pipeClient);
        ArgumentNullException.ThrowIfNull(hostInfoProvider);
        ArgumentNullException.ThrowIfNull(logger);

        _pipeClient = pipeClient;
        _hostInfoProvider = hostInfoProvider;
        _mediaPolicyUpdater = mediaPolicyUpdater;
        _localForwarderTrustUpdater = localForwarderTrustUpdater;
        _consentUpdater = consentUpdater;
        _logger = logger;
    }

    // ---------------------------------------------------------------------
    // Attach / Detach
    // ---------------------------------------------------------------------

    public async Task AttachAsync(CoreWebView2 core, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(core);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // One attach per instance; Dispose does not clear _core, so attaching again needs a new
        // channel.
        if (_core is not null) throw new InvalidOperationException("Already attached.");

        _core = core;
        // Captures the calling thread's dispatcher; FanOutToJs later marshals posts onto it, so
        // AttachAsync is expected to run on the thread that owns the WebView2.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        // 번들을 문서 생성 시 자동 주입
        string bundleSource = await LoadBundleAsync(ct).ConfigureAwait(true);
        // Registered before any page message is handled; the script then runs at the start of
        // every document created afterwards, including after navigation.
        await _core.AddScriptToExecuteOnDocumentCreatedAsync(bundleSource).ConfigureAwait(true);

        // WebView2 수신
        _core.WebMessageReceived += OnWebMessageReceived;
        // Subscribing last means service events only reach code that already has a core and
        // handler in place.
        StartServiceEventSubscriptions();
    }

    internal void StartServiceEventSubscriptions()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_serviceEventSubscriptionsStarted) return;
        // Every observer sees every pipe envelope and drops those whose method differs; the first
        // argument is the pipe method and the second the page topic, so "policy.changed" reaches
        // the page as "policyChanged".
        _policyChangedSubscription = _pipeClient.SubscribeEvents(new TopicObserver(this, "policy.changed", "policyChanged"));
        _behaviorEventSubscription = _pipeClient.SubscribeEvents(new TopicObserver(this, "behavior.event", "behaviorEvent"));
        _streamQualitySubscription = _pipeClient.SubscribeEvents(new TopicObserver(this, "media.streamQuality", "streamQuality"));
        // Consent gets its own observer because it also pushes the new consent into host info
        // before fanning out.
        _consentUpdatedSubscription = _pipeClient.SubscribeEvents(new ConsentUpdatedObserver(this));
        _proctoringSeatClaimedSubscription = _pipeClient.SubscribeEvents(new TopicObserver(this, "proctoring.seat-claimed", "proctoringSeatClaimed"));
        _programConfigRefreshRequestedSubscription = _pipeClient.SubscribeEvents(new TopicObserver(this, "programconfig.refresh-requested", "programConfigRefreshRequested"));
        _checkinContextSubscription = _pipeClient.SubscribeEvents(new TopicObserver(this, "proctoring.session-state.changed", "checkinContextChanged"));
        _serviceEventSubscriptionsStarted = true;
    }

    // ---------------------------------------------------------------------
    // inbound request dispatcher
    // ---------------------------------------------------------------------

    internal async Task<string> DispatchAsync(string incomingJson, CancellationToken ct)
    {
        // Consent confirmations are recognized before envelope validation: when a session id can
        // be read, the message skips FpHostRequestEnvelopePolicy and is answered under the fixed
        // id "checkin-consent".
        if (Common.Checkin.ProctoringConsentMessage.ReadSessionId(incomingJson) is not null)
        {
            using var document = JsonDocument.Parse(incomingJson);
            // GetProperty throws when the root has no "payload" member; this runs outside the try
            // below, so such an exception reaches OnWebMessageReceived, which logs it and posts no
            // reply.
            var confirmation = Common.Checkin.CheckinConsentConfirmation.Read(document.RootElement.GetProperty("payload"));
            try
            {
                // Waits up to ten seconds and returns the service's status to the page as raw
                // JSON.
                var status = await _pipeClient.SendCommandAsync<JsonElement>(
                        "proctoring.checkin.consent.confirm", confirmation,
                        TimeSpan.FromSeconds(10), ct)
                    .ConfigureAwait(false);
                return BuildOk("checkin-consent", status);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is rethrown by the filter; an RPC error keeps the service's code,
                // and any other failure becomes checkin_consent_unavailable with a fixed retry
                // hint.
                return BuildError("checkin-consent",
                    ex is RpcErrorException rpcError ? rpcError.ErrorCode : "checkin_consent_unavailable",
                    "Reload the student page and retry consent.");
            }
        }

        // Envelope validation; on rejection the policy supplies the id, code and message of the
        // error reply.
        var resolution = FpHostRequestEnvelopePolicy.Resolve(incomingJson);
        if (!resolution.Accepted)
        {
            var error = resolution.Error!;
            return BuildError(error.Id, error.Code, error.Message);
        }

        var request = resolution.Request!;
        var id = request.Id;
        var method = request.Method;

        try
        {
            // Method names are matched ordinally and exactly; an unknown name yields
            // method_not_found under the request's id.
            return method switch
            {
                "fpHost.info"           => BuildOk(id, FpHostInfoExtensions.ToJsonElement(_hostInfoProvider())),
                "fpHost.getCheckinConsentScope" => await HandleGetCheckinConsentScopeAsync(request, id, ct).ConfigureAwait(false),
                "fpHost.login"          => await HandleLoginAsync(request, id, ct).ConfigureAwait(false),
                "fpHost.setAuthToken"   => await HandleSetAuthTokenAsync(request, id, ct).ConfigureAwait(false),
                "fpHost.clearAuthToken" => await HandleClearAuthTokenAsync(id, ct).ConfigureAwait(false),
                "fpHost.setFocusTimeControlPolicy" => HandleSetMediaControlPolicy(request, id, "fpHost.setFocusTimeControlPolicy"),
                "fpHost.setProctoringPolicyControl" => HandleSetMediaControlPolicy(request, id, "fpHost.setProctoringPolicyControl"),
                "fpHost.setLocalForwarderCandidates" => await HandleSetLocalForwarderCandidatesAsync(request, id, ct).ConfigureAwait(false),
                "fpHost.setFocusTimeMediaRouteContext" => await HandleSetFocusTimeMediaRouteContextAsync(request, id, ct).ConfigureAwait(false),
                "fpHost.getFocusTimeRealtimePis" => await HandleGetFocusTimeRealtimePisAsync(id, ct).ConfigureAwait(false),
                "fpHost.setScreenLockState" => await HandleSetScreenLockStateAsync(request, id, ct).ConfigureAwait(false),
                "fpHost.escapeLockdown"     => await HandleEscapeLockdownAsync(request, id, ct).ConfigureAwait(false),
                "fpHost.requestProctorStream" => await HandleRequestProctorStreamAsync(request, id, ct).ConfigureAwait(false),
                "fpHost.reportClientEvent" => await HandleReportClientEventAsync(request, id, ct).ConfigureAwait(false),
                "fpHost.subscribe"      => HandleSubscribe(request, id),
                "fpHost.unsubscribe"    => HandleUnsubscribe(request, id),
                _                       => BuildError(id, "method_not_found", $"Unknown method: {method}")
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Handler exceptions other than cancellation become a handler_exception reply carrying
            // the exception message, so the page still receives an answer for its id.
            _logger.Warning(ex, "fpHost dispatch 예외: {Method}", method);
            return BuildError(id, "handler_exception", ex.Message);
        }
    }

    /// <summary>
    /// Async void event handler: all work sits inside the try so no exception escapes into the
    /// dispatcher.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? reply = null;

        try
        {
            // For a message posted as a string, WebMessageAsJson is a JSON string literal wrapping
            // the envelope; TryGetWebMessageAsString yields the inner text and throws
            // ArgumentException when the message is not a string.
            var incomingJson = e.WebMessageAsJson;
            // WebView2 page relay sends canonical envelopes as JSON
            // strings. Unwrap only at this outer transport boundary; preserve strict
            // envelope and method validation in DispatchAsync.
            try
            {
                var transportString = e.TryGetWebMessageAsString();
                if (!string.IsNullOrEmpty(transportString))
                {
                    incomingJson = transportString;
                }
            }
            catch (ArgumentException)
            {
                // WebMessageAsJson may already be the raw object document.
            }

            // Empty messages are dropped without any reply.
            if (string.IsNullOrEmpty(incomingJson)) return;

            // No cancellation source exists for page requests; ConfigureAwait(true) brings the
            // reply back to the UI thread for PostWebMessageAsJson.
            reply = await DispatchAsync(incomingJson, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "WebMessageReceived 처리 실패.");
        }

        // reply stays null when dispatch threw, so in that case the page gets no response.
        if (reply is not null && _core is not null)
        {
            try { _core.PostWebMessageAsJson(reply); }
            catch (Exception ex) { _logger.Warning(ex, "PostWebMessageAsJson 실패."); }
        }
    }

    private async Task<string> HandleGetCheckinConsentScopeAsync(
        FpHostRequestEnvelope req, string id, CancellationToken ct)
    {
        // Lookup falls back to a case-insensitive name match; a missing or non-string value gives
        // null. Blank values and values over 256 characters are rejected.
        var clientId = TryGetStringParam(req, "expectedClientId");
        if (string.IsNullOrWhiteSpace(clientId) || clientId.Length > 256)
            return BuildError(id, "bad_request", "Original document client required.");
        try
        {
            // Ten-second command; only RpcErrorException is mapped below, so timeouts and other
            // failures surface in DispatchAsync as handler_exception.
            var status = await _pipeClient.SendCommandAsync<JsonElement>(
                    "proctoring.checkin.status",
                    new { clientId },
                    TimeSpan.FromSeconds(10), ct)
                .ConfigureAwait(false);
            return BuildOk(id, status);
        }
        catch (RpcErrorException ex)
        {
            return BuildError(id, ex.ErrorCode, ex.Message);
        }
    }

    private async Task<string> HandleLoginAsync(FpHostRequestEnvelope req, string id, CancellationToken ct)
    {
        var token = TryGetStringParam(req, "token") ?? string.Empty;
        if (string.IsNullOrEmpty(token))
            return BuildError(id, "bad_request", "token (string) required.");

        try
        {
            // Waits up to three seconds for the service's result, unlike setAuthToken, which only
            // sends a notification.
            var result = await _pipeClient
                .SendCommandAsync<AuthTokenSetResult>(
                    "auth.token.set",
                    new { token },
                    TimeSpan.FromSeconds(3),
                    ct)
                .ConfigureAwait(false);

            return BuildOk(id, result);
        }
        catch (RpcErrorException ex)
        {
            return BuildError(id, ex.ErrorCode, ex.Message);
        }
        catch (Exception ex) when (ex is TimeoutException || ex is InvalidOperationException)
        {
            return BuildError(id, "not_available", ex.Message);
        }
    }

    private async Task<string> HandleSetAuthTokenAsync(FpHostRequestEnvelope req, string id, CancellationToken ct)
    {
        var token = TryGetStringParam(req, "token") ?? string.Empty;
        // Only the token length is logged, never its value.
        _logger.Debug("fpHost.setAuthToken 수신 (length={Len})", token.Length);
        // Whitespace-only tokens are rejected here, whereas the login path rejects only empty
        // ones.
        if (string.IsNullOrWhiteSpace(token))
            return BuildError(id, "bad_request", "token (string) required.");

        // Notification only: accepted=true means the message was sent, not that the service
        // applied it.
        await _pipeClient
            .SendNotifyAsync("auth.token.set", new { token }, ct)
            .ConfigureAwait(false);

        return BuildOk(id, new { accepted = true });
    }

    private async Task<string> HandleClearAuthTokenAsync(string id, CancellationToken ct)
    {
        _logger.Debug("fpHost.clearAuthToken 수신");
        await _pipeClient
            .SendNotifyAsync("auth.token.clear", new { }, ct)
            .ConfigureAwait(false);

        return BuildOk(id, new { cleared = true });
    }

    private string HandleSetMediaControlPolicy(
        FpHostRequestEnvelope req,
        string id,
        string method)
    {
        if (!TryParseMediaControlPolicy(req, out var policy, out var error))
            return BuildError(id, "bad_request", error);

        // Without an updater the policy is only logged, and the reply carries the current host
        // info.
        var updatedInfo = _mediaPolicyUpdater?.Invoke(policy)
            ?? _hostInfoProvider();
        _logger.Information(
            "{Method} 적용 mode={Mode} cameraSelf={CameraSelf} micSelf={MicSelf} cameraOverride={CameraOverride} micOverride={MicOverride}",
            method,
            policy.PolicyMode,
            policy.StudentCameraSelfControl,
            policy.StudentMicrophoneSelfControl,
            policy.TeacherOverrideCamera,
            policy.TeacherOverrideMicrophone);

        // applied reflects whether an updater exists, not whether the policy changed anything.
        return BuildOk(id, new
        {
            applied = _mediaPolicyUpdater is not null,
            info = updatedInfo.ToJsonElement()
        });
    }

    private async Task<string> HandleSetLocalForwarderCandidatesAsync(
        FpHostRequestEnvelope req,
        string id,
        CancellationToken ct)
    {
        // A present but invalid "origins" (for example an array holding a number) fails that
        // lookup, and "urls" then "candidates" are tried in turn.
        if (!TryGetLocalForwarderCandidateOrigins(req, out var origins))
        {
            return BuildError(
                id,
                "bad_request",
                "'origins', 'urls', or 'candidates' (string[]) required.");
        }

        var sanitized = SanitizeLocalForwarderCandidateOrigins(origins);
        // Stored before the trust refresh so the refresh combines the new list with the current
        // route origin.
        _localForwarderCandidateOrigins = sanitized;
        var trustedOrigins = RefreshLocalForwarderTrust();
        // Sorted case-insensitively so the reply lists origins in a stable order.
        var orderedTrustedOrigins = trustedOrigins
            .OrderBy(origin => origin, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        _logger.Information(
            "fpHost.setLocalForwarderCandidates applied={Applied} candidates={CandidateCount} accepted={AcceptedCount} trusted={TrustedCount}",
            _localForwarderTrustUpdater is not null,
            origins.Count,
            sanitized.Length,
            orderedTrustedOrigins.Length);

        var serviceForwarded = false;
        // When the pipe is down the notification is skipped and serviceForwarded stays false,
        // while the WebView trust change computed above still stands.
        if (_pipeClient.IsConnected)
        {
            try
            {
                await _pipeClient.SendNotifyAsync(
                    "media.localForwarderCandidates.set",
                    new { origins = sanitized },
                    ct).ConfigureAwait(false);
                serviceForwarded = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The WebView2 trust update is already applied.
                _logger.Warning(
                    ex,
                    "fpHost.setLocalForwarderCandidates Service notify failed; WebView trust update remains applied.");
            }
        }

        return BuildOk(id, new
        {
            applied = _localForwarderTrustUpdater is not null,
            serviceForwarded,
            trustedOrigins = orderedTrustedOrigins
        });
    }

    private async Task<string> HandleSetFocusTimeMediaRouteContextAsync(
        FpHostRequestEnvelope req,
        string id,
        CancellationToken ct)
    {
        // Params must be a JSON object; it is also the exact payload forwarded to the service.
        if (req.Params is not { ValueKind: JsonValueKind.Object } parameters)
            return BuildError(id, "bad_request", "route context object required.");

        var route = TryGetStringParam(req, "route");
        if (string.IsNullOrWhiteSpace(route))
            return BuildError(id, "bad_request", "'route' (string) required.");

        // Trust is refreshed before the service is notified, so WebView trust follows the route
        // even when the notification fails or is skipped.
        var trustedOrigins = RefreshRouteLocalForwarderTrust(req);
        var serviceForwarded = false;
        if (_pipeClient.IsConnected)
        {
            try
            {
                // Values can reference the in-flight request document via a getter.
                // Forward an owned clone before returning so the IPC write task
                // cannot observe a disposed view.
                await _pipeClient.SendNotifyAsync(
                    "media.routeContext.set",
                    parameters.Clone(),
                    ct).ConfigureAwait(false);
                serviceForwarded = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.Warning(
                    ex,
                    "fpHost.setFocusTimeMediaRouteContext Service notify failed.");
            }
        }

        // Reports a count of trusted origins rather than the list, and echoes the route with
        // surrounding whitespace trimmed.
        return BuildOk(id, new
        {
            applied = true,
            serviceForwarded,
            trustedOriginCount = trustedOrigins.Count,
            route = route.Trim()
        });
    }

    private async Task<string> HandleGetFocusTimeRealtimePisAsync(
        string id,
        CancellationToken ct)
    {
        try
        {
            // One-second command; a slow service surfaces as not_available.
            var result = await _pipeClient.SendCommandAsync<FocusTimeRealtimePisResult>(
                "valvanor.focusTimeRealtimePis.get",
                new { },
                TimeSpan.FromSeconds(1),
                ct).ConfigureAwait(false);
            // The per-key values are projected before replying; the with expression keeps every
            // other field of the service result.
            var projectedPis = FocusTimeRealtimePiProjection.Project(result.Pis);
            return BuildOk(id, result with { Pis = projectedPis });
        }
        catch (RpcErrorException ex)
        {
            return BuildError(id, ex.ErrorCode, ex.Message);
        }
        catch (Exception ex) when (ex is TimeoutException || ex is InvalidOperationException)
        {
            return BuildError(id, "not_available", ex.Message);
        }
    }

    private static bool TryGetLocalForwarderCandidateOrigins(
        FpHostRequestEnvelope req,
        out IReadOnlyList<string> origins)
    {
        // Short-circuit order sets priority: origins, then urls, then candidates.
        return TryGetStringArrayParam(req, "origins", out origins)
            || TryGetStringArrayParam(req, "urls", out origins)
            || TryGetStringArrayParam(req, "candidates", out origins);
    }

    private async Task<string> HandleSetScreenLockStateAsync(FpHostRequestEnvelope req, string id, CancellationToken ct)
    {
        // Either name is accepted; a name whose value cannot be read as a boolean is skipped and
        // the next name is tried.
        if (!TryGetBoolParam(req, out var isScreenLocked, "locked", "isScreenLocked"))
            return BuildError(id, "bad_request", "'locked' or 'isScreenLocked' (boolean) required.");

        var reason = TryGetStringParam(req, "reason");
        if (string.IsNullOrWhiteSpace(reason))
            reason = "fpHost.setScreenLockState";

        await _pipeClient.SendNotifyAsync("screen.lock.set",
            new { locked = isScreenLocked, reason },
            ct).ConfigureAwait(false);

        return BuildOk(id, new
        {
            accepted = true,
            isScreenLocked
        });
    }

    private async Task<string> HandleEscapeLockdownAsync(FpHostRequestEnvelope req, string id, CancellationToken ct)
    {
        // A missing passcode is sent as an empty string; the result, including Attempts and
        // LockoutSeconds, comes from the service.
        var passcode = TryGetStringParam(req, "passcode") ?? string.Empty;
        try
        {
            var result = await _pipeClient.SendCommandAsync<LockdownEscapeResult>(
                    "lockdown.escape", new { passcode },
                    TimeSpan.FromSeconds(2), ct)
                .ConfigureAwait(false);
            return BuildOk(id, result);
        }
        catch (RpcErrorException ex)
        {
            return BuildError(id, ex.ErrorCode, ex.Message);
        }
        catch (Exception ex) when (ex is TimeoutException || ex is InvalidOperationException)
        {
            return BuildError(id, "not_available", ex.Message);
        }
    }

    private async Task<string> HandleRequestProctorStreamAsync(FpHostRequestEnvelope req, string id, CancellationToken ct)
    {
        var teacherId = TryGetStringParam(req, "teacherId");
        var sessionId = TryGetStringParam(req, "sessionId");

        // Both ids are checked with IsNullOrEmpty, so whitespace-only ids are passed on.
        if (string.IsNullOrEmpty(teacherId))
            return BuildError(id, "bad_request", "'teacherId' (string) required.");
        if (string.IsNullOrEmpty(sessionId))
            return BuildError(id, "bad_request", "'sessionId' (string) required.");

        await _pipeClient
            .SendNotifyAsync("proctor.streamRequested",
                new { teacherId, sessionId }, ct)
            .ConfigureAwait(false);

        return BuildOk(id, new { accepted = true, teacherId, sessionId });
    }

    private async Task<string> HandleReportClientEventAsync(
        FpHostRequestEnvelope req,
        string id,
        CancellationToken ct)
    {
        // For an object or array params, ToString gives the raw JSON text; absent params become
        // "{}". The text is forwarded inside a string field rather than as nested JSON.
        var eventJson = req.Params?.ToString() ?? "{}";

        await _pipeClient
            .SendNotifyAsync("web.clientEvent",
                new { eventJson }, ct)
            .ConfigureAwait(false);

        return BuildOk(id, new { accepted = true });
    }

    private string HandleSubscribe(FpHostRequestEnvelope req, string id)
    {
        var topic = TryGetStringParam(req, "topic");
        if (string.IsNullOrEmpty(topic))
            return BuildError(id, "bad_request", "'topic' parameter required.");

        // Format "N" gives 32 hex digits without hyphens.
        var token = Guid.NewGuid().ToString("N");

        lock (_subLock)
        {
            // Topics are not checked against known names; tokens for a topic no observer produces
            // are kept but never trigger a post. Repeated subscriptions to one topic each get
            // their own token.
            if (!_subscriberTokensByTopic.TryGetValue(topic, out var tokens))
            {
                tokens = new List<string>();
                _subscriberTokensByTopic[topic] = tokens;
            }
            tokens.Add(token);
        }

        return BuildOk(id, new { token });
    }

    private string HandleUnsubscribe(FpHostRequestEnvelope req, string id)
    {
        var topic = TryGetStringParam(req, "topic");
        var token = TryGetStringParam(req, "token");

        if (string.IsNullOrEmpty(topic) || string.IsNullOrEmpty(token))
            return BuildError(id, "bad_request", "'topic' and 'token' parameters required.");

        lock (_subLock)
        {
            // Replies removed=true whether or not the token existed; emptied lists stay in the
            // dictionary, and a count of zero then stops fan-out for that topic.
            if (_subscriberTokensByTopic.TryGetValue(topic, out var tokens))
                tokens.Remove(token);
        }

        return BuildOk(id, new { removed = true });
    }

    // ---------------------------------------------------------------------
    // outbound event fan-out
    // ---------------------------------------------------------------------

    internal void FanOutToJs(string topic, JsonElement payload)
    {
        bool hasSubscribers;
        // Only presence is checked; events are not addressed per token, so each event is posted
        // once however many tokens the topic holds.
        lock (_subLock) { hasSubscribers = _subscriberTokensByTopic.TryGetValue(topic, out var tokens) && tokens.Count > 0; }

        if (!hasSubscribers || _core is null) return;

        var evt = new EvtEnvelope("evt", topic, payload);
        var json = JsonSerializer.Serialize(evt, _jsonOptions);

        var disp = _dispatcher;
        // Off the UI thread the post is queued with BeginInvoke and returns at once; on it, or
        // with no dispatcher captured, the post runs inline.
        if (disp is not null && !disp.CheckAccess())
            disp.BeginInvoke(() => PostToWeb(json));
        else
            PostToWeb(json);
    }

    private void PostToWeb(string json)
    {
        // _core is read again here because a queued post can run later than the check in
        // FanOutToJs.
        try { _core?.PostWebMessageAsJson(json); }
        catch (Exception ex) { _logger.Warning(ex, "fanOut PostWebMessageAsJson 실패."); }
    }

    // ---------------------------------------------------------------------
    // Dispose
    // ---------------------------------------------------------------------

    public void Dispose()
    {
        // A second Dispose is a no-op.
        if (_disposed) return;
        _disposed = true;

        // Disposing the subscription handles stops observer callbacks and with them any further
        // fan-out from the service.
        _policyChangedSubscription?.Dispose();
        _behaviorEventSubscription?.Dispose();
        _streamQualitySubscription?.Dispose();
        _consentUpdatedSubscription?.Dispose();
        _proctoringSeatClaimedSubscription?.Dispose();
        _programConfigRefreshRequestedSubscription?.Dispose();
        _checkinContextSubscription?.Dispose();

        if (_core is not null)
        {
            try { _core.WebMessageReceived -= OnWebMessageReceived; }
            catch (Exception ex) { _logger.Debug(ex, "FpHostChannel: WebMessageReceived 해제 실패."); }
        }
    }

    // ---------------------------------------------------------------------
    // static helpers
    // ---------------------------------------------------------------------

    private static string? TryGetStringParam(FpHostRequestEnvelope req, string name)
    {
        // Returns null for a missing property or one of any other JSON kind.
        if (TryGetParamProperty(req, name, out var el) && el.ValueKind == JsonValueKind.String)
            return el.GetString();
        return null;
    }

    private static bool TryGetStringArrayParam(
        FpHostRequestEnvelope req,
        string name,
        out IReadOnlyList<string> values)
    {
        // values is reset on every path so callers see an empty list whenever false is returned.
        values = Array.Empty<string>();
        if (!TryGetParamProperty(req, name, out var element))
            return false;

        if (element.ValueKind == JsonValueKind.String)
        {
            // A single string is accepted too and handed to
            // LocalForwarderCandidatePayload.ParseString for splitting.
            values = LocalForwarderCandidatePayload.ParseString(element.GetString());
            return true;
        }

        if (element.ValueKind != JsonValueKind.Array)
            return false;

        var candidates = new List<string>();
        foreach (var child in element.EnumerateArray())
        {
            // One non-string element rejects the whole array and clears any values already
            // collected.
            if (child.ValueKind != JsonValueKind.String)
            {
                values = Array.Empty<string>();
                return false;
            }

            var value = child.GetString();
            // Blank entries are dropped and others trimmed, so [" a ", ""] yields ["a"].
            if (!string.IsNullOrWhiteSpace(value))
                candidates.Add(value.Trim());
        }

        values = candidates;
        return true;
    }

    private static string[] SanitizeLocalForwarderCandidateOrigins(
        IReadOnlyList<string> origins)
    {
        return Bootstrap.LocalForwarderCandidateSet
            .NormalizeForRuntimePublication(origins)
            .ToArray();
    }

    private IReadOnlySet<string> RefreshRouteLocalForwarderTrust(FpHostRequestEnvelope req)
    {
        // Only an explicit false clears the route origin; an absent or true value falls through to
        // the URL check.
        if (TryGetBoolParam(req, out var available, "localForwarderAvailable")
            && !available)
        {
            _routeLocalForwarderOrigin = null;
            return RefreshLocalForwarderTrust();
        }

        var rawUrl = TryGetStringParam(req, "localForwarderUrl");
        // A missing URL, or one that fails the secure-candidate check, also clears any earlier
        // route origin.
        _routeLocalForwarderOrigin = rawUrl is not null
            && Bootstrap.LocalForwarderTrustPolicy.IsSecureLocalForwarderCandidate(rawUrl)
            ? rawUrl.Trim()
            : null;
        return RefreshLocalForwarderTrust();
    }

    private IReadOnlySet<string> RefreshLocalForwarderTrust()
    {
        // The enumeration is snapshotted into an array before the updater runs; with no updater an
        // empty case-insensitive set is returned.
        return _localForwarderTrustUpdater?.Invoke(
            EnumerateLocalForwarderTrustOrigins().ToArray())
            ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Candidates come first, then the route origin; duplicates are not removed here.
    /// </summary>
    private IEnumerable<string> EnumerateLocalForwarderTrustOrigins()
    {
        foreach (var origin in _localForwarderCandidateOrigins)
        {
            yield return origin;
        }

        if (!string.IsNullOrEmpty(_routeLocalForwarderOrigin))
        {
            yield return _routeLocalForwarderOrigin;
        }
    }

    /// <summary>
    /// Overload that reorders arguments so a single name can be passed before the out parameter.
    /// </summary>
    private static bool TryGetBoolParam(FpHostRequestEnvelope req, string name, out bool value)
        => TryGetBoolParam(req, out value, name);

    /// <summary>
    /// Accepted forms: JSON true or false, strings bool.TryParse reads ("true", "False"), the
    /// number 0 or 1, and the strings "0" or "1". For "1", bool.TryParse fails, int.TryParse gives
    /// 1, and the result is true; the number 2 is rejected and the next name is tried.
    /// </summary>
    private static bool TryGetBoolParam(FpHostRequestEnvelope req, out bool value, params string[] names)
    {
        value = false;
        foreach (var name in names)
        {
            if (!TryGetParamProperty(req, name, out var el)) continue;
            if (el.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                value = el.GetBoolean();
                return true;
            }
            if (el.ValueKind == JsonValueKind.String && bool.TryParse(el.GetString(), out value))
                return true;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var numericValue) && numericValue is 0 or 1)
            {
                value = numericValue == 1;
                return true;
            }
            if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out numericValue) && numericValue is 0 or 1)
            {
                value = numericValue == 1;
                return true;
            }
        }
        return false;
    }

    private static bool TryGetParamProperty(FpHostRequestEnvelope req, string name, out JsonElement value)
    {
        if (req.Params is not { ValueKind: JsonValueKind.Object } p)
        {
            value = default;
            return false;
        }

        // Exact name match first; otherwise the first case-insensitive match in document order is
        // used.
        if (p.TryGetProperty(name, out value))
        {
            return true;
        }

        foreach (var property in p.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    private static bool TryParseMediaControlPolicy(
        FpHostRequestEnvelope req,
        out MediaControlPolicy policy,
        out string error)
    {
        // Placeholder policy returned on failure so the out parameter is always assigned.
        policy = new MediaControlPolicy(string.Empty, false, false, false, false);
        error = string.Empty;

        var rawMode = TryGetStringParam(req, "policyMode");
        if (string.IsNullOrWhiteSpace(rawMode))
        {
            error = "'policyMode' (string) required.";
            return false;
        }

        // All four booleans are required; one missing or unreadable field rejects the whole
        // policy.
        if (!TryGetBoolParam(req, "studentCameraSelfControl", out var cameraSelf)
            || !TryGetBoolParam(req, "studentMicrophoneSelfControl", out var micSelf)
            || !TryGetBoolParam(req, "teacherOverrideCamera", out var cameraOverride)
            || !TryGetBoolParam(req, "teacherOverrideMicrophone", out var micOverride))
        {
            error = "camera/microphone self-control and teacher-override boolean fields are required.";
            return false;
        }

        policy = new MediaControlPolicy(
            NormalizePolicyMode(rawMode),
            cameraSelf,
            micSelf,
            cameraOverride,
            micOverride);
        return true;
    }

    private static string NormalizePolicyMode(string raw)
    {
        // Non-alphanumerics are stripped and the rest lowercased, so "University-Student Self
        // Control" becomes "universitystudentselfcontrol" and maps to
        // "university_student_self_control". Unknown modes pass through only trimmed.
        var normalized = new string(raw
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());
        return normalized switch
        {
            "universitystudentselfcontrol" => "university_student_self_control",
            "k12teachercontrolled" => "k12_teacher_controlled",
            _ => raw.Trim()
        };
    }

    private static string BuildOk(string id, object? result)
    {
        var env = new ResEnvelope("res", id, Ok: true, Result: result, Code: null, Message: null);
        return JsonSerializer.Serialize(env, _jsonOptions);
    }

    private static string BuildError(string id, string code, string message)
    {
        var env = new ResEnvelope("res", id, Ok: false, Result: null, Code: code, Message: message);
        return JsonSerializer.Serialize(env, _jsonOptions);
    }

    private static async Task<string> LoadBundleAsync(CancellationToken ct)
    {
        var assembly = typeof(FpHostChannel).Assembly;
        // Suffix match allows any namespace prefix; First throws InvalidOperationException when no
        // resource name ends with the bundle name.
        var name = assembly.GetManifestResourceNames()
            .First(n => n.EndsWith("fpHost.bundle.js", StringComparison.Ordinal));

        await using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Embedded resource '{name}' not found.");
        using var reader = new System.IO.StreamReader(stream);
        // Reads the whole bundle into one string, which is the form
        // AddScriptToExecuteOnDocumentCreatedAsync takes.
        return await reader.ReadToEndAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by every envelope: camel case turns Kind and Ok into "kind" and "ok", and null
    /// members are left out.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    // ---------------------------------------------------------------------
    // private inner observer classes
    // ---------------------------------------------------------------------

    private sealed class TopicObserver : IObserver<RpcEnvelope>
    {
        /// <summary>
        /// The channel whose fan-out and logger this observer uses.
        /// </summary>
        private readonly FpHostChannel _parent;
        private readonly string _method;
        private readonly string _topic;

        public TopicObserver(FpHostChannel parent, string method, string topic)
        {
            _parent = parent;
            _method = method;
            _topic = topic;
        }

        public void OnCompleted() { }

        /// <summary>
        /// Errors are only logged; the observer is not resubscribed.
        /// </summary>
        public void OnError(Exception error)
        {
            _parent._logger.Warning(error, "TopicObserver 오류: {Method}", _method);
        }

        public void OnNext(RpcEnvelope value)
        {
            // Envelopes for any other method are ignored, since each subscription receives the
            // whole pipe event stream.
            if (!string.Equals(value.Method, _method, StringComparison.Ordinal)) return;
            // The service params are forwarded to the page unchanged under the page topic.
            _parent.FanOutToJs(_topic, value.Params);
        }
    }

    private sealed class ConsentUpdatedObserver : IObserver<RpcEnvelope>
    {
        private readonly FpHostChannel _parent;

        public ConsentUpdatedObserver(FpHostChannel parent)
        {
            _parent = parent;
        }

        public void OnCompleted() { }

        public void OnError(Exception error)
        {
            _parent._logger.Warning(error, "ConsentUpdatedObserver 오류");
        }

        public void OnNext(RpcEnvelope value)
        {
            // Same ordinal filtering as TopicObserver, for the single consent method.
            if (!string.Equals(value.Method, "consent.updated", StringComparison.Ordinal)) return;
            try
            {
                // JsonException and InvalidOperationException from unpacking or updating are
                // caught and logged; in that case nothing is fanned out.
                var consent = value.UnpackParams<Consent>(RpcEnvelopeExtensions.CamelCaseOptions);
                // Falls back to current host info when no updater exists, so the log shows the
                // consent the host already holds.
                var info = _parent._consentUpdater?.Invoke(consent)
                    ?? _parent._hostInfoProvider();
                _parent._logger.Information(
                    "consent.updated applied cameraStream={CameraStream} micStream={MicStream} behaviorReporting={BehaviorReporting}",
                    info.Consent.CameraStream,
                    info.Consent.MicStream,
                    info.Consent.BehaviorReporting);
                // The page receives the raw service params, not the updated host info.
                _parent.FanOutToJs("consentChanged", value.Params);
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException)
            {
                _parent._logger.Warning(ex, "consent.updated payload 처리 실패");
            }
        }
    }

    /// <summary>
    /// Result of a lockdown escape attempt as returned by the service, passed to the page as is.
    /// </summary>
    public sealed record LockdownEscapeResult(bool Ok, int Attempts, int LockoutSeconds);

    public sealed record AuthTokenSetResult(bool Ok);

    /// <summary>
    /// Service result for realtime values; Pis is replaced by its projection before it reaches the
    /// page.
    /// </summary>
    public sealed record FocusTimeRealtimePisResult(
        bool Ok,
        bool Available,
        IReadOnlyDictionary<string, double> Pis,
        DateTimeOffset? UpdatedAt,
        DateTimeOffset? WindowStart,
        DateTimeOffset? WindowEnd);

    /// <summary>
    /// Policy parsed from page parameters, with PolicyMode normalized to a canonical form where it
    /// is recognized.
    /// </summary>
    public sealed record MediaControlPolicy(
        string PolicyMode,
        bool StudentCameraSelfControl,
        bool StudentMicrophoneSelfControl,
        bool TeacherOverrideCamera,
        bool TeacherOverrideMicrophone);
}
