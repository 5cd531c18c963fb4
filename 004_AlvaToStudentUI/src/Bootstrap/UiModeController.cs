/*
 * Receives pipe events through ModeObserver and turns them into window, kiosk and tray changes,
 * keeping track of which proctoring session is current along the way. Each handler first updates
 * the session fields on the thread that delivers the event, then hands the UI work to
 * PostForCurrentConnection, which runs it on the dispatcher only if the pipe handshake nonce has
 * not changed. ApplyMode moves between modes, and ApplyProctoringWebControl navigates to a pinned
 * URL. When check-in readiness is required, HoldForCheckinRecovery keeps the window on its
 * recovery screen until that session is marked ready. Start must be called once to subscribe, and
 * Dispose ends the subscription.
 */
using System.Text.Json;
using AlvaTo.Common.Diagnostics;
using AlvaTo.Common.Ipc;
using AlvaTo.Student.UI.Tray;
using Serilog;

namespace AlvaTo.Student.UI.Bootstrap;

/// <summary>
/// UI 측 모드 FSM 진입점 — Service 가 보내는 <c>mode.changed</c> push 을 받아 창·kiosk·트레이
/// UI 상태를 변경한다.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
public sealed class UiModeController : IDisposable
{
    private readonly IPipeClient _pipeClient;
    private readonly TrayIconController _tray;
    private readonly Func<IMainWindow> _windowFactory;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger _logger;
    /// <summary>
    /// When false, readiness never gates anything: UpdateCheckinReadiness returns at once,
    /// HoldForCheckinRecovery returns false, terminal states mark no session as closed, and
    /// CanApplyDesktopGuard skips the ready check.
    /// </summary>
    private readonly bool _requireCheckinReadiness;

    // UiModeController.HandleEnvelope 와 반대 thread 의 CanApplyDesktopGuard 이 접근하므로
    // Volatile 로 보장한다.
    private string? _checkinReadySessionId;
    /// <summary>
    /// Set when the current session reaches a terminal state while readiness is required.
    /// HoldForCheckinRecovery then holds without changing the window, and CanApplyDesktopGuard
    /// refuses that session. SetCurrentProctoringSession clears it whenever the session changes.
    /// </summary>
    private string? _closedCheckinSessionId;
    /// <summary>
    /// Remembers whether the recovery screen is showing, so that the window navigates to
    /// ConfiguredSource only on the change from not showing to showing.
    /// </summary>
    private bool _showingCheckinRecovery;
    /// <summary>
    /// A non-null value means Start has already run; a second call to Start throws.
    /// </summary>
    private IDisposable? _subscription;
    /// <summary>
    /// Created by _windowFactory the first time proctoring or readiness needs a window. The Idle
    /// and FocusTime branches only act on a window that already exists.
    /// </summary>
    private IMainWindow? _window;
    /// <summary>
    /// The last pinned exam URL. ApplyMode navigates to it on entering Proctoring, and
    /// UpdateCheckinReadiness does the same when readiness is gained. Leaving for Idle or
    /// FocusTime, or a change of session, clears it.
    /// </summary>
    private Uri? _proctoringPinnedSource;
    private string? _currentProctoringSessionId;
    /// <summary>
    /// The session that most recently stopped being current. It lets a late terminal session-state
    /// event still pass ShouldApplyProctoringSessionStateEvent after the current session has been
    /// cleared.
    /// </summary>
    private string? _recentProctoringSessionId;
    /// <summary>
    /// A web-control push that arrived before the matching mode.changed, stored here as session id
    /// plus pin. The flag is needed because a null pin is a valid pending value meaning keep the
    /// current screen.
    /// </summary>
    private string? _pendingProctoringControlSessionId;
    private Uri? _pendingProctoringPinnedSource;
    private bool _hasPendingProctoringControl;
    /// <summary>
    /// mode.changed and policy.updated set it. The web-control, session-state and screen-lock paths
    /// read it to decide whether Proctoring has been announced yet, even before the dispatcher has
    /// run ApplyMode.
    /// </summary>
    private int _proctoringModeAnnounced; // 0/1 atomic flag (Policy heartbeat 의 mode drift 감지용).
    private bool _disposed;

    /// <summary>
    /// Written only in ApplyMode, which runs inside dispatcher posts. The event handlers read it
    /// from the delivering thread only to compare and log.
    /// </summary>
    public UiMode CurrentMode { get; private set; }

    /// <summary>
    /// Used from outside to decide whether a desktop guard may act for a session. It needs
    /// Proctoring mode, the session to equal the current one and not the closed one, and, if
    /// readiness is required, the ready one. For example, with current "A" and ready "A", the input
    /// "a" gives true; after a "submitted" event for A, it gives false.
    /// </summary>
    public bool CanApplyDesktopGuard(string sessionId)
    {
        if (_disposed || sessionId is null || CurrentMode != UiMode.Proctoring)
        {
            return false;
        }
        var current = Volatile.Read(ref _currentProctoringSessionId);
        var closed = Volatile.Read(ref _closedCheckinSessionId);
        var ready = Volatile.Read(ref _checkinReadySessionId);
        return string.Equals(sessionId, current, StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(sessionId, closed, StringComparison.OrdinalIgnoreCase) &&
               (!_requireCheckinReadiness || string.Equals(sessionId, ready, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The constructor only stores its dependencies. No events arrive until Start subscribes.
    /// </summary>
    public UiModeController(
        IPipeClient pipeClient,
        TrayIconController tray,
        Func<IMainWindow> windowFactory,
        IUiDispatcher dispatcher,
        ILogger logger,
        bool requireCheckinReadiness = false)
    {
        ArgumentNullException.ThrowIfNull(pipeClient);
        ArgumentNullException.ThrowIfNull(tray);
        ArgumentNullException.ThrowIfNull(windowFactory);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);

        _pipeClient = pipeClient;
        _tray = tray;
        _windowFactory = windowFactory;
        _dispatcher = dispatcher;
        _logger = logger;
        _requireCheckinReadiness = requireCheckinReadiness;
    }

    /// <summary>
    /// May be called from any thread. The change is applied on the dispatcher, and only while the
    /// same pipe connection remains.
    /// </summary>
    public void UpdateCheckinReadiness(string sessionId, bool ready)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        if (!_requireCheckinReadiness || _disposed)
        {
            return;
        }
        // 적용 지점에서 현재 감독 세션과 연결을 다시 확인한다.
        PostForCurrentConnection(() =>
        {
            // The session may have changed or closed between posting and running, so the check is
            // made again here; a stale readiness report is dropped.
            if (_disposed ||
                !string.Equals(sessionId, Volatile.Read(ref _currentProctoringSessionId), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sessionId, Volatile.Read(ref _closedCheckinSessionId), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var wasReady = string.Equals(
                sessionId,
                Volatile.Read(ref _checkinReadySessionId),
                StringComparison.OrdinalIgnoreCase);
            // ready=false clears readiness outright. Since sessionId is current at this point, no
            // other session's readiness is lost.
            Volatile.Write(ref _checkinReadySessionId, ready ? sessionId : null);
            // Only a real change while in Proctoring touches the window. A repeated ready=true, or
            // any report in another mode, only records the state.
            if (CurrentMode != UiMode.Proctoring || wasReady == ready)
            {
                return;
            }

            // When readiness is gained, HoldForCheckinRecovery returns false and the pin is shown.
            // When it is lost, HoldForCheckinRecovery switches to the recovery screen and returns
            // true.
            if (!HoldForCheckinRecovery() && _proctoringPinnedSource is not null)
            {
                (_window ??= _windowFactory()).NavigateTo(_proctoringPinnedSource);
            }
        });
    }

    /// <summary>
    /// Equality is case-insensitive, so moving from "ABC" to "abc" keeps readiness and closed
    /// state, while the stored id takes the new casing.
    /// </summary>
    private void SetCurrentProctoringSession(string? sessionId)
    {
        if (!string.Equals(Volatile.Read(ref _currentProctoringSessionId), sessionId, StringComparison.OrdinalIgnoreCase))
        {
            // 이전 세션의 준비/종료 상태를 새 감독 세션에 재사용하지 않는다.
            Volatile.Write(ref _checkinReadySessionId, null);
            Volatile.Write(ref _closedCheckinSessionId, null);
        }
        Volatile.Write(ref _currentProctoringSessionId, sessionId);
    }

    /// <summary>
    /// Returns true when proctoring navigation must wait. A closed session holds with no window
    /// change. Otherwise a null or unready session turns recovery on, navigating to
    /// ConfiguredSource only the first time. A ready session turns recovery off.
    /// </summary>
    private bool HoldForCheckinRecovery()
    {
        if (!_requireCheckinReadiness)
        {
            return false;
        }
        var sessionId = Volatile.Read(ref _currentProctoringSessionId);
        if (sessionId is not null && string.Equals(
            sessionId,
            Volatile.Read(ref _closedCheckinSessionId),
            StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        var ready = sessionId is not null && string.Equals(
            sessionId,
            Volatile.Read(ref _checkinReadySessionId),
            StringComparison.OrdinalIgnoreCase);
        var window = _window ??= _windowFactory();
        window.SetCheckinRecovery(!ready);
        if (!ready && !_showingCheckinRecovery)
        {
            window.NavigateTo(window.ConfiguredSource);
        }
        _showingCheckinRecovery = !ready;
        return !ready;
    }

    /// <summary>
    /// EventForwarder 이벤트 구독을 시작한다.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_subscription is not null)
        {
            throw new InvalidOperationException("UiModeController: 이미 Start 호출됨.");
        }

        // ModeObserver forwards every envelope to HandleEnvelope on whatever thread the
        // subscription delivers it.
        _subscription = _pipeClient.SubscribeEvents(new ModeObserver(this));
        _logger.Information("UiModeController 구독 시작");
    }

    /// <summary>
    /// The nonce is taken at post time. An empty nonce means no handshake yet, so nothing is
    /// queued. When the delegate runs, an ordinal nonce mismatch (a reconnect) or disposal drops
    /// the action.
    /// </summary>
    private void PostForCurrentConnection(Action action)
    {
        var nonce = _pipeClient.HandshakeNonce;
        if (_disposed || string.IsNullOrEmpty(nonce))
        {
            return;
        }
        // Shutdown/handshake race 는 delegate 본문 안에서 fail-closed 로 다시 걸러낸다.
        _dispatcher.Post(() =>
        {
            if (!_disposed &&
                string.Equals(nonce, _pipeClient.HandshakeNonce, StringComparison.Ordinal))
            {
                action();
            }
        });
    }

    internal void HandleEnvelope(RpcEnvelope envelope)
    {
        // Methods other than these four are ignored.
        switch (envelope.Method)
        {
            case "mode.changed":
                HandleModeChanged(envelope.Params);
                break;

            case "policy.updated":
                // EventForwarder 가 mode 값을 항상 events.list 에 보내지는 않지만 가능하면 받아 UI 도 갱신.
                HandlePolicyUpdated(envelope.Params);
                break;

            case "proctoring.web-control.changed":
                HandleProctoringWebControlChanged(envelope.Params);
                break;

            case "proctoring.session-state.changed":
                ObserveProctoringSessionState(envelope.Params);
                break;
        }
    }

    /// <summary>
    /// Updates session tracking at once on the receiving thread, then posts the UI change. A
    /// missing or unparsable newMode is logged with the payload's shape only and changes nothing.
    /// </summary>
    private void HandleModeChanged(JsonElement payload)
    {
        var modeNullable = TryReadMode(payload, "newMode");
        if (!modeNullable.HasValue)
        {
            _logger.Warning(
                "mode.changed payload 에서 newMode 를 파싱하지 못함: {@PayloadShape}",
                JsonPayloadLogShape.Describe(payload, new[] { new JsonPayloadLogField("newMode", "newMode") }));
            return;
        }

        var target = modeNullable.Value;
        var proctoringSessionId = TryReadNonEmptyString(payload, "sessionId");
        var applyPendingControl = false;
        Uri? pendingPinnedSource = null;
        // Written before the post so that web-control pushes arriving before the dispatcher runs
        // already see Proctoring as announced.
        Volatile.Write(ref _proctoringModeAnnounced, target == UiMode.Proctoring ? 1 : 0);
        if (target == UiMode.Proctoring)
        {
            // 새 감독 세션이 오면 이전 시험지로 되돌리지 않도록 이전 핀을 비운다.
            var currentProctoringSessionId = Volatile.Read(ref _currentProctoringSessionId);
            // Moving from session A to B records A as recent and drops A's pin. A mode.changed
            // with no session id keeps the current session and its pin.
            if (proctoringSessionId is not null &&
                currentProctoringSessionId is not null &&
                !string.Equals(proctoringSessionId, currentProctoringSessionId, StringComparison.OrdinalIgnoreCase))
            {
                _proctoringPinnedSource = null;
                Volatile.Write(ref _recentProctoringSessionId, currentProctoringSessionId);
            }
            if (proctoringSessionId is not null)
            {
                SetCurrentProctoringSession(proctoringSessionId);
            }
            // Buffered control is used when this event names no session or the same session. For
            // example, a pin for "S2" pushed before mode.changed(Proctoring, "S2") becomes
            // _proctoringPinnedSource here.
            if (_hasPendingProctoringControl &&
                (proctoringSessionId is null ||
                 string.Equals(proctoringSessionId, _pendingProctoringControlSessionId, StringComparison.OrdinalIgnoreCase)))
            {
                applyPendingControl = true;
                pendingPinnedSource = _pendingProctoringPinnedSource;
                SetCurrentProctoringSession(proctoringSessionId ?? _pendingProctoringControlSessionId);
                ClearPendingProctoringControl();
                _proctoringPinnedSource = pendingPinnedSource;
            }
            else if (proctoringSessionId is not null)
            {
                // Buffered control for a different session is discarded once mode.changed names
                // its own session.
                ClearPendingProctoringControl();
            }
        }
        else
        {
            var currentProctoringSessionId = Volatile.Read(ref _currentProctoringSessionId);
            // Leaving Proctoring clears the current session unless the event names a different
            // session than the current one. In that case the current session stays.
            if (proctoringSessionId is null ||
                currentProctoringSessionId is null ||
                string.Equals(proctoringSessionId, currentProctoringSessionId, StringComparison.OrdinalIgnoreCase))
            {
                if (currentProctoringSessionId is not null)
                {
                    Volatile.Write(ref _recentProctoringSessionId, currentProctoringSessionId);
                }
                SetCurrentProctoringSession(null);
            }
            if (proctoringSessionId is not null &&
                string.Equals(proctoringSessionId, _pendingProctoringControlSessionId, StringComparison.OrdinalIgnoreCase))
            {
                ClearPendingProctoringControl();
            }
        }

        _logger.Information("mode.changed 수신: {Old} → {New}", CurrentMode, target);
        PostForCurrentConnection(() =>
        {
            // Captured before ApplyMode. When entering Proctoring, ApplyMode already navigates to
            // the pin set above, so a second navigation is needed only when the mode was already
            // Proctoring and ApplyMode returned early.
            var modeStillCurrent = CurrentMode == target;
            ApplyMode(target);
            if (applyPendingControl && modeStillCurrent && target == UiMode.Proctoring)
            {
                ApplyProctoringWebControl(pendingPinnedSource);
            }
        });
    }

    /// <summary>
    /// policy.updated doubles as a mode check. Exchange returns the previous announce flag, so the
    /// current session is cleared only when Proctoring had been announced and the policy now
    /// reports another mode. A mode the UI already shows posts nothing.
    /// </summary>
    private void HandlePolicyUpdated(JsonElement payload)
    {
        var modeNullable = TryReadMode(payload, "mode");
        if (!modeNullable.HasValue)
        {
            return;
        }

        var wasAnnounced = Interlocked.Exchange(ref _proctoringModeAnnounced, modeNullable.Value == UiMode.Proctoring ? 1 : 0) != 0;
        if (modeNullable.Value != UiMode.Proctoring && wasAnnounced)
        {
            var sessionId = Volatile.Read(ref _currentProctoringSessionId);
            if (sessionId is not null)
            {
                Volatile.Write(ref _recentProctoringSessionId, sessionId);
            }
            SetCurrentProctoringSession(null);
        }
        if (modeNullable.Value == CurrentMode)
        {
            return;
        }

        _logger.Information(
            "policy.updated 에서 mode 차이 감지: {Old} → {New}",
            CurrentMode,
            modeNullable.Value);
        var target = modeNullable.Value;
        PostForCurrentConnection(() => ApplyMode(target));
    }

    private void HandleProctoringWebControlChanged(JsonElement payload)
    {
        var sessionId = TryReadNonEmptyString(payload, "sessionId");
        // A payload without pinnedUrl, or with an unacceptable one, is ignored. An explicit null
        // or blank value comes through as a null pin.
        if (!TryReadNullableHttpUri(payload, "pinnedUrl", out var pinnedSource))
        {
            return;
        }

        var currentSessionId = Volatile.Read(ref _currentProctoringSessionId);
        // Before Proctoring is announced, or when the push names a different session than the
        // current one, the push is buffered for mode.changed. A push without a session id is
        // dropped in that case.
        if (Volatile.Read(ref _proctoringModeAnnounced) == 0 ||
            (currentSessionId is not null &&
             !string.Equals(currentSessionId, sessionId, StringComparison.OrdinalIgnoreCase)))
        {
            if (sessionId is not null)
            {
                _pendingProctoringControlSessionId = sessionId;
                _pendingProctoringPinnedSource = pinnedSource;
                _hasPendingProctoringControl = true;
            }
            return;
        }

        // With Proctoring announced and no current session, the push's session becomes current.
        if (sessionId is not null)
        {
            SetCurrentProctoringSession(sessionId);
        }
        PostForCurrentConnection(() => ApplyProctoringWebControl(pinnedSource));
    }

    private void ClearPendingProctoringControl()
    {
        _pendingProctoringControlSessionId = null;
        _pendingProctoringPinnedSource = null;
        _hasPendingProctoringControl = false;
    }

    /// <summary>
    /// Both ids must be present; a payload without sessionId never counts as current.
    /// </summary>
    internal bool IsCurrentProctoringSession(JsonElement payload)
    {
        var eventSessionId = TryReadNonEmptyString(payload, "sessionId");
        var currentSessionId = Volatile.Read(ref _currentProctoringSessionId);
        return eventSessionId is not null &&
               currentSessionId is not null &&
               string.Equals(eventSessionId, currentSessionId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With a current session, only its events pass. With none, only terminal states of the most
    /// recent session pass, so a late "ended" for a finished exam is still applied and other stray
    /// sessions are not.
    /// </summary>
    internal bool ShouldApplyProctoringSessionStateEvent(JsonElement payload)
    {
        var eventSessionId = TryReadNonEmptyString(payload, "sessionId");
        var state = TryReadNonEmptyString(payload, "state");
        if (eventSessionId is null || state is null)
        {
            return false;
        }

        var currentSessionId = Volatile.Read(ref _currentProctoringSessionId);
        if (currentSessionId is not null)
        {
            return string.Equals(eventSessionId, currentSessionId, StringComparison.OrdinalIgnoreCase);
        }

        return IsTerminalProctoringSessionState(state) &&
               string.Equals(
                   eventSessionId,
                   Volatile.Read(ref _recentProctoringSessionId),
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Events without a session always apply, as do events for the current session. Another
    /// session's event passes only as an explicit unlock before Proctoring is announced:
    /// {"locked":false} passes, while true, a missing value or the string "false" does not.
    /// </summary>
    internal bool ShouldApplyScreenLockEvent(JsonElement payload)
    {
        if (TryReadNonEmptyString(payload, "sessionId") is null)
        {
            return true;
        }
        if (IsCurrentProctoringSession(payload))
        {
            return true;
        }

        return Volatile.Read(ref _proctoringModeAnnounced) == 0 &&
               TryReadBoolean(payload, "locked") == false;
    }

    private void ObserveProctoringSessionState(JsonElement payload)
    {
        var sessionId = TryReadNonEmptyString(payload, "sessionId");
        var state = TryReadNonEmptyString(payload, "state");
        if (sessionId is null || state is null)
        {
            return;
        }

        var currentSessionId = Volatile.Read(ref _currentProctoringSessionId);
        var isCurrent =
            currentSessionId is not null &&
            string.Equals(currentSessionId, sessionId, StringComparison.OrdinalIgnoreCase);
        if (IsTerminalProctoringSessionState(state))
        {
            // With readiness required, a terminal state closes the session right away and the
            // recovery screen is cleared on the dispatcher. If a different session has become
            // current by then, the clearing is skipped.
            if (isCurrent && _requireCheckinReadiness)
            {
                Volatile.Write(ref _checkinReadySessionId, null);
                Volatile.Write(ref _closedCheckinSessionId, sessionId);
                PostForCurrentConnection(() =>
                {
                    var latest = Volatile.Read(ref _currentProctoringSessionId);
                    if (latest is not null &&
                        !string.Equals(latest, sessionId, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    _window?.SetCheckinRecovery(false);
                    _showingCheckinRecovery = false;
                });
            }
            // 종료된 세션은 최근 세션 식별자로 별도로 보존한다.
            if (isCurrent && Volatile.Read(ref _proctoringModeAnnounced) == 0)
            {
                // While Proctoring is still announced, the session stays current until a mode
                // event leaves Proctoring.
                Volatile.Write(ref _recentProctoringSessionId, sessionId);
                SetCurrentProctoringSession(null);
            }
            return;
        }

        var announced = Volatile.Read(ref _proctoringModeAnnounced) != 0;
        // mode.changed(Proctoring) 이전에 도착한 waiting 은 pending 세션으로 보존한다.
        var waitingBeforeMode = !announced &&
                                state.Equals("waiting", StringComparison.OrdinalIgnoreCase);
        // A non-terminal state adopts its session if that session is current, if it is "waiting"
        // before the mode arrives, or if Proctoring is announced and no session is current. For
        // example, with announced=1 and current "A", a "started" event for "B" is ignored.
        if (isCurrent || waitingBeforeMode || (currentSessionId is null && announced))
        {
            if (currentSessionId is not null && !isCurrent)
            {
                Volatile.Write(ref _recentProctoringSessionId, currentSessionId);
            }
            SetCurrentProctoringSession(sessionId);
        }
    }

    /// <summary>
    /// These four names, in any casing, count as terminal; any other state is treated as ongoing.
    /// </summary>
    private static bool IsTerminalProctoringSessionState(string state) =>
        state.Equals("submitted", StringComparison.OrdinalIgnoreCase) ||
        state.Equals("ended", StringComparison.OrdinalIgnoreCase) ||
        state.Equals("completed", StringComparison.OrdinalIgnoreCase) ||
        state.Equals("cancelled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs on the dispatcher. The pin is always cached, even outside Proctoring or while recovery
    /// holds, so that a later ApplyMode or readiness change can use it.
    /// </summary>
    internal void ApplyProctoringWebControl(Uri? pinnedSource)
    {
        _proctoringPinnedSource = pinnedSource;
        if (CurrentMode != UiMode.Proctoring)
        {
            // mode drift: mode.changed 가 WebControl push 보다 늦게 오는 케이스는 다음 Policy heartbeat
            // 또는 mode.changed push 가 정합화한다. 본 push 는 핀 정보만 캐시한다.
            return;
        }
        if (HoldForCheckinRecovery())
        {
            return;
        }
        if (pinnedSource is null)
        {
            // 핀 URL 이 없으면 현재 화면을 그대로 유지한다.
            _logger.Information("Proctoring web-control: pinnedUrl 없음 — 현재 화면 유지");
            return;
        }
        (_window ??= _windowFactory()).NavigateTo(pinnedSource);
    }

    /// <summary>
    /// Runs on the dispatcher. CurrentMode is set before the switch, so even a value without a
    /// branch becomes the current mode.
    /// </summary>
    internal void ApplyMode(UiMode target)
    {
        if (target == CurrentMode)
        {
            // This branch matters when readiness required is true and the mode is already
            // Proctoring.
            if (target == UiMode.Proctoring && _requireCheckinReadiness)
            {
                // A duplicate mode.changed still owns the recovery transition if readiness was reset.
                HoldForCheckinRecovery();
            }
            return; // 중복 수신 시 무시.
        }

        var oldMode = CurrentMode;
        CurrentMode = target;

        switch (target)
        {
            case UiMode.Idle:
                _window?.SetCheckinRecovery(false);
                _showingCheckinRecovery = false;
                // Leaving Proctoring exits kiosk instead of hiding the window. Any other earlier
                // mode hides it.
                if (oldMode == UiMode.Proctoring && _window is not null)
                {
                    _window.ExitKiosk();
                }
                else
                {
                    _window?.Hide();
                }
                _proctoringPinnedSource = null;
                _tray.UpdateModeDisplay("AlvaTo (대기)", "현재: 대기");
                break;

            case UiMode.FocusTime:
                _window?.SetCheckinRecovery(false);
                _showingCheckinRecovery = false;
                // 옛 감독 URL 을 재적용하지 않도록 마지막 핀을 수업 모드 진입에서 폐기한다.
                _proctoringPinnedSource = null;
                // FocusTime never hides the window; it only leaves kiosk when coming from
                // Proctoring.
                if (oldMode == UiMode.Proctoring && _window is not null)
                {
                    _window.ExitKiosk();
                }
                _tray.UpdateModeDisplay("AlvaTo (수업 중)", "현재: 수업 중");
                break;

            case UiMode.Proctoring:
                var window = _window ??= _windowFactory();
                // Kiosk is entered before the readiness check, so the recovery screen is also
                // shown in kiosk.
                window.EnterKiosk();
                if (!HoldForCheckinRecovery())
                {
                    if (_proctoringPinnedSource is not null)
                    {
                        window.NavigateTo(_proctoringPinnedSource);
                    }
                    else
                    {
                        _logger.Information("Proctoring 진입: pinnedUrl 없음 — 현재 화면 유지");
                    }
                }
                _tray.UpdateModeDisplay("AlvaTo (시험 감독 중)", "현재: 시험 감독");
                break;

            // Enum.TryParse accepts numeric strings, so a value such as "7" can reach this branch
            // as an undefined UiMode.
            default:
                _logger.Warning("UiModeController: 알 수 없는 mode 값 {Mode}", target);
                break;
        }
    }

    /// <summary>
    /// Returns null for a missing, non-string, empty or unparsable value. Names match
    /// case-insensitively, so "proctoring" reads as UiMode.Proctoring.
    /// </summary>
    private static UiMode? TryReadMode(JsonElement payload, string property)
    {
        if (!TryGetProperty(payload, property, out var element))
        {
            return null;
        }
        if (element.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var raw = element.GetString();
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        return Enum.TryParse<UiMode>(raw, ignoreCase: true, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Trims the value; whitespace-only or non-string values read as absent.
    /// </summary>
    private static string? TryReadNonEmptyString(JsonElement payload, string property)
    {
        if (!TryGetProperty(payload, property, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var raw = element.GetString();
        return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
    }

    private static bool TryReadNullableHttpUri(JsonElement payload, string property, out Uri? uri)
    {
        uri = null;
        if (!TryGetProperty(payload, property, out var element))
        {
            return false;
        }
        if (element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (element.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        var raw = element.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var parsed))
        {
            return false;
        }
        if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!string.IsNullOrWhiteSpace(parsed.UserInfo) || parsed.Port == 0)
        {
            return false;
        }
        uri = parsed;
        return true;
    }

    /// <summary>
    /// Only JSON true or false count. A string "false" or a missing property gives null.
    /// </summary>
    private static bool? TryReadBoolean(JsonElement payload, string property)
    {
        if (!TryGetProperty(payload, property, out var element) ||
            element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return null;
        }
        return element.GetBoolean();
    }

    /// <summary>
    /// Tries the exact name first, then the first property that matches ignoring case, in document
    /// order. A payload that is not an object never matches.
    /// </summary>
    private static bool TryGetProperty(JsonElement payload, string property, out JsonElement value)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }
        if (payload.TryGetProperty(property, out value))
        {
            return true;
        }

        // Compatibility only: accept legacy casing at this ingress.
        foreach (var entry in payload.EnumerateObject())
        {
            if (string.Equals(entry.Name, property, StringComparison.OrdinalIgnoreCase))
            {
                value = entry.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Idempotent. The window and tray are left as they are. An error while disposing the
    /// subscription is logged at Debug and swallowed, and delegates already posted see _disposed
    /// and do nothing.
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
            _logger.Debug(ex, "UiModeController: 구독 해제 실패");
        }
        _subscription = null;
    }

    private sealed class ModeObserver : IObserver<RpcEnvelope>
    {
        private readonly UiModeController _parent;

        public ModeObserver(UiModeController parent) => _parent = parent;

        public void OnCompleted()
        {
            // 정상 종료 — 별도 처리하지 않음.
        }

        /// <summary>
        /// Errors are only logged. The subscription is not restarted and the mode state stays as it
        /// was.
        /// </summary>
        public void OnError(Exception error)
        {
            _parent._logger.Warning(error, "UiModeController: 구독 오류");
        }

        public void OnNext(RpcEnvelope value) => _parent.HandleEnvelope(value);
    }
}
