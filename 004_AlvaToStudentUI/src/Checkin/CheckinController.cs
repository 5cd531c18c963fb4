/*
 * Listens to the pipe client's event stream and uses proctoring session-state and
 * consent-confirmed events to decide whether the check-in window is shown or closed, and whether
 * saved progress is cleared. Each envelope updates a shared CheckinJourneyState under _journeyGate
 * on the receiving thread. Window work is posted to the UI dispatcher, and most posts recheck the
 * journey's session and revision so stale ones drop out. Consent is also re-queried with
 * proctoring.checkin.status: a confirmed answer is replayed as a consent event, and any other
 * answer for the same session revokes the journey. When the window reports completion, a
 * proctoring.checkin.completed command is sent and the journey is marked complete only if
 * _completionGeneration has not moved; a failure offers a one-shot retry. Start subscribes once,
 * and Dispose unsubscribes and closes the window.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Common.Bridge;
using AlvaTo.Common.Checkin;
using AlvaTo.Student.UI.Bootstrap;
using Serilog;

namespace AlvaTo.Student.UI.Checkin;

/// <summary>
/// proctoring SessionState를 구독해 필요할 때 체크인 창을 여는 컨트롤러.
/// 체크인 창의 실제 HTTP POST는 하지 않고, 완료 신호만 Service에 전달해 DB 승인 상태를 기다린다.
/// </summary>
[SupportedOSPlatform("windows6.1")]
public sealed class CheckinController : IDisposable
{
    /// <summary>
    /// HandleEnvelope compares against this name to choose Observe over Confirm, and it triggers a
    /// consent re-query only for this method, so a replayed confirmation never starts another
    /// refresh.
    /// </summary>
    public const string EventMethod = "proctoring.session-state.changed";

    private readonly IPipeClient _pipeClient;
    private readonly Func<ICheckinWindow> _windowFactory;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger _logger;
    private readonly Action _clearSavedProgress;
    /// <summary>
    /// When this returns false for an envelope's params, the event is dropped; a null filter lets
    /// every event through, because the null-conditional result is null, not false.
    /// </summary>
    private readonly Func<JsonElement, bool>? _isCurrentProctoringSession;
    /// <summary>
    /// Receives the session id and whether check-in is complete; it is invoked on the dispatcher,
    /// in one place while _journeyGate is held.
    /// </summary>
    private readonly Action<string, bool>? _onReadinessChanged;
    private IDisposable? _subscription;
    /// <summary>
    /// _window and _windowSessionId are read and written only inside dispatcher posts, Dispose and
    /// window event handlers, and they are cleared together.
    /// </summary>
    private ICheckinWindow? _window;
    private bool _disposed;
    private string? _windowSessionId;
    // 이미 보고한 완료를 늦게 처리하는 창만 거절하고, 현재 창의 재시도는 보존한다.
    private long _completionGeneration;
    // RPC 수신과 UI 발행이 서로 다른 스레드에서 섞이지 않도록 마지막 수신 상태만 적용한다.
    private readonly CheckinJourneyState _journey = new();
    /// <summary>
    /// Guards _journey and _completionGeneration; window fields are not protected by it.
    /// </summary>
    private readonly object _journeyGate = new();

    /// <summary>
    /// When clearSavedProgress is omitted, CheckinWindow.ClearSavedProgress is used; the other
    /// optional callbacks simply stay null.
    /// </summary>
    public CheckinController(
        IPipeClient pipeClient,
        Func<ICheckinWindow> windowFactory,
        IUiDispatcher dispatcher,
        ILogger logger,
        Func<JsonElement, bool>? isCurrentProctoringSession = null,
        Action? clearSavedProgress = null,
        Action<string, bool>? onReadinessChanged = null)
    {
        ArgumentNullException.ThrowIfNull(pipeClient);
        ArgumentNullException.ThrowIfNull(windowFactory);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);

        _pipeClient = pipeClient;
        _windowFactory = windowFactory;
        _dispatcher = dispatcher;
        _logger = logger.ForContext<CheckinController>();
        _clearSavedProgress = clearSavedProgress ?? CheckinWindow.ClearSavedProgress;
        _isCurrentProctoringSession = isCurrentProctoringSession;
        _onReadinessChanged = onReadinessChanged;
    }

    /// <summary>
    /// Throws if disposed or if called a second time while a subscription exists.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_subscription is not null)
        {
            throw new InvalidOperationException("CheckinController: 이미 Start 호출됨.");
        }

        _subscription = _pipeClient.SubscribeEvents(new Observer(this));
        _logger.Information("CheckinController 구독 시작");
    }

    /// <summary>
    /// Runs on whatever thread the pipe delivers events on, and also from RefreshConsentAsync for
    /// replayed confirmations.
    /// </summary>
    internal void HandleEnvelope(RpcEnvelope envelope)
    {
        if (_disposed)
        {
            return;
        }

        // consent.updated carries no session id of its own, so the current journey's session and
        // revision are snapshotted to scope the follow-up status query.
        if (envelope.Method == "consent.updated")
        {
            string? openSessionId;
            long openRevision;
            lock (_journeyGate)
            {
                openSessionId = _journey.SessionId;
                openRevision = _journey.Revision;
            }

            var update = envelope.Params;
            // _window is read when the post runs, not when it is queued, so whichever window is
            // open then receives the update.
            _dispatcher.Post(() => _window?.ApplySensorConsentStatus(update));
            if (openSessionId is not null)
            {
                _ = RefreshConsentAsync(openSessionId, openRevision);
            }
            return;
        }

        // Only session-state changes and consent confirmations continue past here; every other
        // method is ignored.
        if (envelope.Method is not EventMethod and not "proctoring.checkin.consent.confirmed")
        {
            return;
        }

        if (_isCurrentProctoringSession?.Invoke(envelope.Params) == false)
        {
            return;
        }

        // Both a state and a non-blank sessionId are required; if either is missing the envelope
        // changes nothing.
        var state = TryReadState(envelope.Params);
        var sessionId = TryReadText(envelope.Params, "sessionId");
        if (sessionId is null || state is null)
        {
            return;
        }

        // For example " Active " becomes "active" and opens the gate, while "ended" leaves
        // gateOpen false.
        var normalizedState = state.Trim().ToLowerInvariant();
        var gateOpen = normalizedState is "waiting" or "active" or "paused";
        string? replacedSession;
        bool completed;
        bool shouldOpen;
        string? clientId;
        long revision;
        lock (_journeyGate)
        {
            var previousSession = _journey.SessionId;
            // A different incoming session id marks the previous session as replaced so its window
            // can be closed with progress cleared.
            replacedSession = previousSession is not null && previousSession != sessionId ? previousSession : null;
            var previousConsent = _journey.ConsentConfirmed;
            var previousClient = _journey.ClientId;
            if (envelope.Method == EventMethod)
            {
                _journey.Observe(sessionId, state);
            }
            else if (!_journey.Confirm(sessionId, TryReadText(envelope.Params, "clientId") ?? string.Empty))
            {
                return;
            }
            // Changing session, consent or client invalidates completion reports already in
            // flight, because ReportCompletedAsync and OfferCompletionRetry compare their captured
            // generation with this counter.
            if (replacedSession is not null
                || previousConsent != _journey.ConsentConfirmed
                || previousClient != _journey.ClientId) { _completionGeneration++; }
            // These values are copied out under the lock so that later posted work uses a
            // consistent snapshot.
            completed = _journey.Completed;
            shouldOpen = _journey.ShouldOpen;
            clientId = _journey.ClientId;
            revision = _journey.Revision;
        }

        if (replacedSession is not null)
        {
            // CloseWindow's expected-session check keeps this from closing a window that already
            // belongs to the new session.
            _dispatcher.Post(() => CloseWindow(true, replacedSession));
        }
        // For example, completed with "active" closes the window, whereas completed with "waiting"
        // keeps it open; any state outside waiting, active or paused closes it.
        if (!gateOpen || (completed && normalizedState != "waiting"))
        {
            // Saved progress is wiped only for these ending states, so a completed "active" or
            // "paused" close keeps it.
            var clearProgress = normalizedState is "ended" or "submitted" or "idle"
                or "cancelled" or "closed" or "forced-ended";
            _dispatcher.Post(() => CloseWindow(clearProgress, sessionId));
        }
        if (gateOpen)
        {
            // The readiness callback fires only if no later event has changed the session or
            // revision by the time the post runs.
            _dispatcher.Post(() =>
            {
                lock (_journeyGate)
                {
                    if (_disposed || _journey.SessionId != sessionId || _journey.Revision != revision) { return; }
                    _onReadinessChanged?.Invoke(sessionId, completed);
                }
            });
            // ShowWindow checks the journey again on the UI thread, so this post is only a
            // request.
            if (shouldOpen && clientId is not null)
            {
                _dispatcher.Post(() => ShowWindow(sessionId, clientId));
            }
            // 동의는 Service가 이벤트보다 먼저 확정할 수 있으므로 최신 DB 상태를 한 번 더 확인한다.
            if (envelope.Method == EventMethod)
            {
                _ = RefreshConsentAsync(sessionId, revision);
            }
        }
    }

    /// <summary>
    /// Fire-and-forget; a 10-second timeout applies, and the answer is discarded if the journey has
    /// moved to another session or revision while waiting.
    /// </summary>
    private async Task RefreshConsentAsync(string sessionId, long revision)
    {
        try
        {
            var status = await _pipeClient.SendCommandAsync<JsonElement>(
                "proctoring.checkin.status",
                new { sessionId },
                TimeSpan.FromSeconds(10),
                CancellationToken.None).ConfigureAwait(false);
            lock (_journeyGate) { if (_journey.SessionId != sessionId || _journey.Revision != revision) { return; } }
            // The answer counts as confirmation only if it is an object, names the same session
            // and carries consentConfirmed exactly true.
            if (status.ValueKind == JsonValueKind.Object
                && TryReadText(status, "sessionId") == sessionId
                && status.TryGetProperty("consentConfirmed", out var confirmed)
                && confirmed.ValueKind == JsonValueKind.True)
            {
                // The status is replayed through the normal confirmation path so Confirm,
                // generation bumping and window opening follow the same rules as a real event.
                HandleEnvelope(RpcEnvelopeExtensions.WithParams(
                    "checkin-consent-replay", "event", "proctoring.checkin.consent.confirmed",
                    status, RpcEnvelopeExtensions.CamelCaseOptions));
                _dispatcher.Post(() =>
                {
                    if (_window?.SessionId == sessionId && _window.ClientId == TryReadText(status, "clientId"))
                    {
                        _window.ApplySensorConsentStatus(status);
                    }
                });
            }
            else if (TryReadText(status, "sessionId") == sessionId)
            {
                long revokedRevision;
                bool clearProgress;
                lock (_journeyGate)
                {
                    if (_journey.SessionId != sessionId || _journey.Revision != revision) { return; }
                    // Progress is cleared only if consent had been confirmed before the revoke.
                    clearProgress = _journey.ConsentConfirmed;
                    _journey.Revoke();
                    _completionGeneration++;
                    revokedRevision = _journey.Revision;
                }
                _dispatcher.Post(() =>
                {
                    // The revoke result is dropped if anything changed the revision after it was
                    // recorded.
                    lock (_journeyGate) { if (_journey.Revision != revokedRevision) { return; } }
                    if (_disposed) { return; }
                    CloseWindow(clearProgress, sessionId);
                    _onReadinessChanged?.Invoke(sessionId, false);
                });
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception type name is logged and the journey stays unchanged;
            // OperationCanceledException is not caught here.
            _logger.Warning("체크인 동의 상태 조회 실패: {ErrorType}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Runs on the dispatcher; a window already showing the same session and client is kept, and a
    /// different one is closed with progress cleared first.
    /// </summary>
    private void ShowWindow(string sessionId, string clientId)
    {
        if (_disposed)
        {
            return;
        }

        if (_window is not null)
        {
            if (_window.SessionId == sessionId && _window.ClientId == clientId)
            {
                return;
            }
            CloseWindow(true);
        }

        lock (_journeyGate)
        {
            // The journey may have changed since this was posted, so opening still requires
            // ShouldOpen and matching session and client.
            if (!_journey.ShouldOpen || _journey.SessionId != sessionId || _journey.ClientId != clientId) { return; }
        }
        var window = _windowFactory();
        window.CheckinCompleted += OnCheckinCompleted;
        window.Closed += OnWindowClosed;
        // _window is set before BindCheckin and Show, so OnWindowClosed's reference check matches
        // if the window closes during them.
        _window = window;
        _windowSessionId = sessionId;
        window.BindCheckin(_pipeClient, sessionId, clientId);
        window.Show();
        window.Activate();
        _logger.Information("체크인 창 표시");
    }

    /// <summary>
    /// With an expected session, nothing happens if the open window belongs to another session, or
    /// if no window is open and the journey has moved to another session, so one session's close
    /// never wipes another's progress.
    /// </summary>
    private void CloseWindow(bool clearProgress = false, string? expectedSessionId = null)
    {
        var window = _window;
        if (expectedSessionId is not null)
        {
            if (_windowSessionId is not null && expectedSessionId != _windowSessionId) { return; }
            lock (_journeyGate)
            {
                if (window is null && _journey.SessionId != expectedSessionId) { return; }
            }
        }
        // Progress may be cleared even when no window is open, but not after disposal.
        if (clearProgress && !_disposed) { _clearSavedProgress(); }
        if (window is null)
        {
            return;
        }

        // Handlers are removed before CloseByController, so its Closed event does not reach
        // OnWindowClosed.
        _window = null;
        _windowSessionId = null;
        window.CheckinCompleted -= OnCheckinCompleted;
        window.Closed -= OnWindowClosed;
        window.CloseByController();
        _logger.Information("체크인 창 닫음");
    }

    /// <summary>
    /// Permission states are read at the moment of completion; a missing value is reported as
    /// "pending", and a sender that is not an ICheckinWindow sends nothing.
    /// </summary>
    private void OnCheckinCompleted(object? sender, EventArgs e)
    {
        _logger.Information("체크인 완료 — Service 승인 대기");
        // 사용자가 완료하려는 순간 마지막 권한 상태를 다시 조회해, 완료 이벤트의 경합으로 stale 상태를 넘기지 않는다.
        var camera = (sender as ICheckinWindow)?.CameraPermissionState ?? "pending";
        var microphone = (sender as ICheckinWindow)?.MicrophonePermissionState ?? "pending";
        if (sender is ICheckinWindow window)
        {
            _ = ReportCompletedAsync(window, camera, microphone);
        }
    }

    private async Task ReportCompletedAsync(
        ICheckinWindow window,
        string cameraPermission,
        string microphonePermission)
    {
        long generation;
        // The generation is captured before the await, so any session, consent or client change
        // during the call makes the result stale.
        lock (_journeyGate) { generation = _completionGeneration; }
        try
        {
            _logger.Information(
                "체크인 완료 보고 camera={Camera} mic={Mic}",
                cameraPermission,
                microphonePermission);

            var result = await _pipeClient.SendCommandAsync<JsonElement>(
                "proctoring.checkin.completed",
                new
                {
                    sessionId = window.SessionId,
                    clientId = window.ClientId,
                    cameraPermission,
                    microphonePermission,
                    screenShareSupported = window.ScreenShareSenderStarted,
                    photoOk = window.SubmissionResult?.PhotoOk == true,
                },
                TimeSpan.FromSeconds(10),
                CancellationToken.None).ConfigureAwait(false);

            // Anything other than an object with "accepted": true is treated as a failure and
            // offers a retry.
            if (result.ValueKind != JsonValueKind.Object
                || !result.TryGetProperty("accepted", out var acceptedValue)
                || acceptedValue.ValueKind != JsonValueKind.True)
            {
                OfferCompletionRetry(window, generation);
                return;
            }
            _dispatcher.Post(() =>
            {
                var shouldClose = false;
                // Complete must accept the window's session and client; shouldClose is decided
                // under the same lock so it reflects that completion.
                lock (_journeyGate) { if (_disposed || generation != _completionGeneration || !ReferenceEquals(_window, window) || !_journey.Complete(window.SessionId, window.ClientId)) { return; } shouldClose = !_journey.ShouldOpen; }
                if (shouldClose) { CloseWindow(false, window.SessionId); }
                else { window.SetCompletionRetry(null); }
                // Reached only after Complete succeeded for this window and generation.
                _onReadinessChanged?.Invoke(window.SessionId, true);
            });
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged and turned into a retry offer.
            _logger.Warning(ex, "체크인 완료 보고 실패");
            OfferCompletionRetry(window, generation);
        }
    }

    /// <summary>
    /// A retry is offered only while this exact window is current, consent is confirmed, the
    /// journey is not yet complete, ids match and the generation is unchanged.
    /// </summary>
    private void OfferCompletionRetry(ICheckinWindow window, long generation)
    {
        _dispatcher.Post(() =>
        {
            bool active;
            lock (_journeyGate)
            {
                active = !_disposed && generation == _completionGeneration && ReferenceEquals(_window, window) && _journey.ConsentConfirmed && !_journey.Completed && _journey.SessionId == window.SessionId && _journey.ClientId == window.ClientId;
            }
            if (!active) { return; }
            // Each offer has its own used flag, so repeated clicks send one report; a further
            // failure produces a new offer with a fresh flag.
            var used = false;
            window.SetCompletionRetry(() =>
            {
                if (used)
                {
                    return;
                }
                used = true;
                // The retry reads the window's current permission states rather than those of the
                // failed attempt.
                _ = ReportCompletedAsync(window, window.CameraPermissionState, window.MicrophonePermissionState);
            });
        });
    }

    /// <summary>
    /// Returns only non-blank strings: "  ", numbers or a missing property all give null.
    /// </summary>
    private static string? TryReadText(JsonElement payload, string name)
    {
        // 이벤트와 명령 응답의 camelCase 세션 ID만 체크인 생명주기 키로 허용한다.
        return payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString())
                ? value.GetString()
                : null;
    }

    /// <summary>
    /// Handles a close not started by the controller; the journey is left untouched and saved
    /// progress is not cleared, so a later event can open the window again.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (!ReferenceEquals(_window, sender))
        {
            return;
        }

        if (sender is ICheckinWindow window)
        {
            window.CheckinCompleted -= OnCheckinCompleted;
            window.Closed -= OnWindowClosed;
        }
        _window = null;
        _windowSessionId = null;
    }

    /// <summary>
    /// "state" is tried before "State", and the first string value wins; trimming and lowercasing
    /// happen in HandleEnvelope.
    /// </summary>
    internal static string? TryReadState(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var propName in new[] { "state", "State" })
        {
            if (payload.TryGetProperty(propName, out var stateProp)
                && stateProp.ValueKind == JsonValueKind.String)
            {
                return stateProp.GetString();
            }
        }

        return null;
    }

    public void CloseForEmergencyRecovery()
    {
        Dispose();
    }

    /// <summary>
    /// _disposed is set first so pending posts and new envelopes bail out, and the default
    /// CloseWindow call leaves saved progress alone.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _subscription?.Dispose();
        _subscription = null;
        CloseWindow();
    }

    /// <summary>
    /// OnError and OnCompleted do nothing, so a finished or failed stream just stops updates
    /// without notice.
    /// </summary>
    private sealed class Observer : IObserver<RpcEnvelope>
    {
        private readonly CheckinController _owner;

        public Observer(CheckinController owner)
        {
            _owner = owner;
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(RpcEnvelope value)
        {
            _owner.HandleEnvelope(value);
        }
    }
}
