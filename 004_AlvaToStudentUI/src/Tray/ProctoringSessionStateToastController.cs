/*
 * Shows tray notifications when the host reports a change in proctoring exam state. Start
 * subscribes an observer whose envelopes go to HandleEnvelope. HandleEnvelope filters by method
 * name, then by the optional current-session predicate, then renders the state with TryRender and
 * posts the tray call through the UI dispatcher. Unrecognised or malformed payloads produce no
 * notification, only a Debug log of field kinds. Dispose ends the subscription and blocks any
 * later Start.
 */
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Student.UI.Bootstrap;
using Serilog;

namespace AlvaTo.Student.UI.Tray;

/// <summary>
/// Shows teacher-visible session state changes in the student tray notification.
/// This does not establish admin authority or alter proctoring policy by itself.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
public sealed class ProctoringSessionStateToastController : IDisposable
{
    /// <summary>Host broadcast method for proctoring session state updates.</summary>
    public const string EventMethod = "proctoring.session-state.changed";

    private const string Title = "AlvaTo proctoring";
    /// <summary>
    /// State values are compared after trimming and lowercasing, so these constants must stay
    /// lowercase.
    /// </summary>
    private const string ActiveState = "active";
    private const string PausedState = "paused";
    private const string ResumedState = "resumed";
    private const string SubmittedState = "submitted";

    private readonly IPipeClient _pipeClient;
    private readonly TrayIconController _tray;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger _logger;
    /// <summary>
    /// Optional filter applied to the raw params; when it is null, every session-state event is
    /// accepted.
    /// </summary>
    private readonly Func<JsonElement, bool>? _isCurrentProctoringSession;
    private IDisposable? _subscription;
    private bool _disposed;

    public ProctoringSessionStateToastController(
        IPipeClient pipeClient,
        TrayIconController tray,
        IUiDispatcher dispatcher,
        ILogger logger,
        Func<JsonElement, bool>? isCurrentProctoringSession = null)
    {
        ArgumentNullException.ThrowIfNull(pipeClient);
        ArgumentNullException.ThrowIfNull(tray);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);
        _pipeClient = pipeClient;
        _tray = tray;
        _dispatcher = dispatcher;
        // ForContext tags every entry from this controller with its type as the source context.
        _logger = logger.ForContext<ProctoringSessionStateToastController>();
        _isCurrentProctoringSession = isCurrentProctoringSession;
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_subscription is not null)
        {
            throw new InvalidOperationException(
                "ProctoringSessionStateToastController: already started.");
        }

        _subscription = _pipeClient.SubscribeEvents(new Observer(this));
    }

    internal void HandleEnvelope(RpcEnvelope envelope)
    {
        if (!string.Equals(envelope.Method, EventMethod, StringComparison.Ordinal))
        {
            return;
        }

        // The session check runs before parsing, so events for another session are dropped
        // silently, without the parse-failure log.
        if (_isCurrentProctoringSession is not null
            && !_isCurrentProctoringSession(envelope.Params))
        {
            return;
        }

        var rendered = TryRender(envelope.Params);
        if (rendered is null)
        {
            _logger.Debug(
                "proctoring.session-state.changed payload parse failed: {@PayloadShape}",
                ProctoringPayloadLogShape.Describe(
                    envelope.Params,
                    new ProctoringPayloadLogField("state", "state")));
            return;
        }

        var (title, message) = rendered.Value;
        // Reuses the tray's block-notification method for these non-block messages.
        _dispatcher.Post(() => _tray.ShowBlockNotification(title, message));
    }

    internal static (string Title, string Message)? TryRender(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The state key falls back to case-insensitive matching, so State or STATE also work; a
        // non-string value rejects the payload.
        if (!ProctoringPayloadJson.TryGetProperty(payload, "state", out var stateProperty)
            || stateProperty.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // Example: " Paused " becomes paused and renders "Exam paused by teacher."; active and
        // resumed share one message, and any other value returns null.
        var state = stateProperty.GetString()?.Trim().ToLowerInvariant();
        return state switch
        {
            PausedState => (Title, "Exam paused by teacher."),
            ActiveState or ResumedState => (Title, "Exam resumed."),
            SubmittedState => (Title, "Exam submitted."),
            _ => null,
        };
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Marked first, so a repeated Dispose is a no-op even when unsubscribing throws.
        _disposed = true;
        try
        {
            _subscription?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "ProctoringSessionStateToastController: unsubscribe failed");
        }

        _subscription = null;
    }

    /// <summary>
    /// Completion is ignored, errors are logged at Warning, and each envelope is passed to
    /// HandleEnvelope.
    /// </summary>
    private sealed class Observer : IObserver<RpcEnvelope>
    {
        private readonly ProctoringSessionStateToastController _parent;

        public Observer(ProctoringSessionStateToastController parent)
        {
            _parent = parent;
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
            _parent._logger.Warning(
                error,
                "ProctoringSessionStateToastController: subscription error");
        }

        public void OnNext(RpcEnvelope value)
            => _parent.HandleEnvelope(value);
    }
}
