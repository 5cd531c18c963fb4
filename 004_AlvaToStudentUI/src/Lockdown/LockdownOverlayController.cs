/*
 * Shows or hides the lockdown overlay window in response to events received over the pipe. Start
 * attaches to LockdownOverlayState and opens a ConnectionScopedPolicySubscription whose envelopes
 * pass through PolicyObserver into the state. The state raises IsActiveChanged only when its
 * combined flag flips, and the handler then creates or closes the overlay on the dispatcher.
 * Dispose detaches from the state, disposes the subscription and hides any open overlay.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Student.UI.Bootstrap;
using AlvaTo.Student.UI.Policy;
using Serilog;

namespace AlvaTo.Student.UI.Lockdown;

/// <summary>
/// 정책 strict 잠금(policy.changed)과 화면 잠금(screen.lock.changed)은
/// 서로 다른 강제 경계다. 학생 앱은 이 둘을 하나의 오버레이
/// gate로 합쳐 표시하고, 두 해제가 모두 받아진 뒤에만 내린다.
/// 먼저 도착하는 해제 신호만으로는 내리지 않으므로 한쪽 이벤트 유실이나 순서에 따라
/// 사용자가 잘못 이탈할 수 없다.
/// </summary>
[SupportedOSPlatform("windows5.1.2600")]
public sealed class LockdownOverlayController : IDisposable
{
    private readonly LockdownOverlayState _state;
    private readonly IPipeClient _pipeClient;
    private readonly Func<ILockdownOverlayView> _overlayFactory;
    private readonly IUiDispatcher? _dispatcher;
    private readonly ILogger _logger;
    private readonly Func<JsonElement, bool>? _shouldApplyScreenLockEvent;
    /// <summary>
    /// At most one overlay is tracked; the reference is cleared as soon as its close animation
    /// starts.
    /// </summary>
    private ILockdownOverlayView? _overlay;
    private ConnectionScopedPolicySubscription? _subscription;
    private readonly TimeProvider? _timeProvider;
    private bool _disposed;

    /// <param name="dispatcher">
    /// null 이면 호출 스레드에서 inline 실행 (WPF Dispatcher 미사용 환경 / 테스트).
    /// production 에서는 DispatcherUiDispatcher 명시 주입으로 cross-thread invoke 를
    /// 표준화.
    /// </param>
    public LockdownOverlayController(
        LockdownOverlayState state,
        IPipeClient pipeClient,
        Func<ILockdownOverlayView> overlayFactory,
        ILogger logger,
        IUiDispatcher? dispatcher = null,
        Func<JsonElement, bool>? shouldApplyScreenLockEvent = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(pipeClient);
        ArgumentNullException.ThrowIfNull(overlayFactory);
        ArgumentNullException.ThrowIfNull(logger);
        _state = state;
        _pipeClient = pipeClient;
        _overlayFactory = overlayFactory;
        _dispatcher = dispatcher;
        _logger = logger;
        _shouldApplyScreenLockEvent = shouldApplyScreenLockEvent;
        _timeProvider = timeProvider;
    }
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Start may run only once; a second call throws instead of opening a second subscription.
        if (_subscription is not null) throw new InvalidOperationException("Already started.");
        // The handler is attached before the subscription exists, so the first events it delivers
        // already reach the overlay.
        _state.IsActiveChanged += OnIsActiveChanged;
        // Without an injected dispatcher, callbacks run inline; _state.Release is handed over so
        // the subscription can clear both lock sources in one call.
        _subscription = new ConnectionScopedPolicySubscription(
            _pipeClient,
            _dispatcher ?? new InlineDispatcher(),
            new PolicyObserver(this).OnNext,
            _state.Release,
            _timeProvider);
    }

    private void OnIsActiveChanged(object? sender, bool isActive)
    {
        void Work()
        {
            // Posted work may run after Dispose, and it then must not reopen the overlay.
            if (_disposed)
            {
                return;
            }

            // Reads the state again and ignores the event argument, so work queued behind a later
            // change acts on the newest value.
            if (_state.IsActive) ShowOverlay();
            else HideOverlay();
        }

        if (_dispatcher is not null)
        {
            _dispatcher.Post(Work);
            return;
        }

        Work();
    }

    private void ShowOverlay()
    {
        // Repeated activation keeps the open overlay instead of stacking windows.
        if (_overlay is not null) return;
        var overlay = _overlayFactory();
        _overlay = overlay;
        overlay.Show();
        _logger.Information("Lockdown overlay 표시.");
    }

    private void HideOverlay()
    {
        if (_overlay is null) return;
        // 닫기 애니메이션 진입 — 실제 Close 는 애니메이션 완료 시 호출된다.
        _overlay.CloseWithAnimation();
        // Dropped immediately, so an activation during the fade-out creates a fresh overlay
        // instead of reviving the closing one.
        _overlay = null;
        _logger.Information("Lockdown overlay 숨김 (애니메이션 fade-out).");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _state.IsActiveChanged -= OnIsActiveChanged;
        // A failure to dispose the subscription is logged at Debug and does not stop the overlay
        // from being hidden.
        try { _subscription?.Dispose(); }
        catch (Exception ex) { _logger.Debug(ex, "LockdownOverlayController: 구독 해제 실패."); }
        // Runs on the caller's thread, not through the dispatcher.
        HideOverlay();
    }

    private sealed class PolicyObserver : IObserver<Common.Ipc.RpcEnvelope>
    {
        private readonly LockdownOverlayController _parent;

        public PolicyObserver(LockdownOverlayController parent)
        {
            _parent = parent;
        }

        public void OnNext(Common.Ipc.RpcEnvelope value)
        {
            // Other methods are ignored; the Update methods' return values are not needed because
            // the state raises the event itself.
            switch (value.Method)
            {
                case "policy.changed":
                    _parent._state.UpdateFromPolicyEvent(value.Params);
                    break;
                case "screen.lock.changed":
                    // Without a filter every screen-lock event is applied; with one, rejected
                    // payloads leave the screen-lock flag untouched.
                    if (_parent._shouldApplyScreenLockEvent is null || _parent._shouldApplyScreenLockEvent(value.Params))
                        _parent._state.UpdateFromScreenLockEvent(value.Params);
                    break;
            }
        }

        public void OnError(Exception error)
        {
            // Errors are only logged, and the lock state stays as it was.
            _parent._logger.Warning(error, "LockdownOverlayController: policy 구독 오류");
        }

        public void OnCompleted() { }
    }

    /// <summary>
    /// Fallback used when no dispatcher is given: it runs the action immediately on the calling
    /// thread.
    /// </summary>
    private sealed class InlineDispatcher : IUiDispatcher
    {
        public void Post(Action action) => action();
    }
}
