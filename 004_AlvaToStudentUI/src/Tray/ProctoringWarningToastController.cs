/*
 * Shows proctoring warning messages from the pipe as tray notifications. Start subscribes a nested
 * observer once. HandleEnvelope keeps only the warning event method, applies the optional session
 * check, and uses TryRender to build the title and message before posting ShowBlockNotification
 * through the dispatcher. A message that trips the restricted-term check is replaced by
 * FallbackText rather than dropped. Dispose ends the subscription.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Student.UI.Bootstrap;
using Serilog;

namespace AlvaTo.Student.UI.Tray;

/// <summary>Shows student-visible warning text from proctoring.warning.received.</summary>
[SupportedOSPlatform("windows5.1.2600")]
public sealed class ProctoringWarningToastController : IDisposable
{
    public const string EventMethod = "proctoring.warning.received";
    /// <summary>
    /// Shown in place of any message the restricted-term check flags, so the student still sees
    /// that a warning arrived.
    /// </summary>
    internal const string FallbackText = "Warning unavailable. Please ask your teacher.";
    /// <summary>
    /// Passed as the length limit to CompactText.Normalize for the tray message.
    /// </summary>
    private const int MaxTrayMessageLength = 240;
    private const string Title = "AlvaTo proctoring";

    private readonly IPipeClient _pipeClient;
    private readonly TrayIconController _tray;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger _logger;
    /// <summary>
    /// Unlike in the timer controllers, this stays null when not supplied, and the null check below
    /// then lets every warning through.
    /// </summary>
    private readonly Func<JsonElement, bool>? _isCurrentProctoringSession;
    private IDisposable? _subscription;
    private bool _disposed;

    public ProctoringWarningToastController(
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
        _logger = logger.ForContext<ProctoringWarningToastController>();
        _isCurrentProctoringSession = isCurrentProctoringSession;
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_subscription is not null)
        {
            // Repeat Start is a wiring bug, not a recoverable condition.
            throw new InvalidOperationException(
                "ProctoringWarningToastController: already started.");
        }

        _subscription = _pipeClient.SubscribeEvents(new Observer(this));
    }

    internal void HandleEnvelope(RpcEnvelope envelope)
    {
        if (envelope.Method != EventMethod)
        {
            return;
        }

        // A rejected payload returns silently here, with no Debug log.
        if (_isCurrentProctoringSession is not null
            && !_isCurrentProctoringSession(envelope.Params))
        {
            return;
        }

        var rendered = TryRender(envelope.Params);
        if (rendered is null)
        {
            // A null from TryRender (no string message, or normalization yielding nothing) is
            // logged at Debug with the payload's shape, and no toast is shown.
            _logger.Debug(
                "proctoring.warning.received payload parse failed: {@PayloadShape}",
                ProctoringPayloadLogShape.Describe(
                    envelope.Params,
                    new ProctoringPayloadLogField("message", "message")));
            return;
        }

        var (title, message) = rendered.Value;
        _dispatcher.Post(() => _tray.ShowBlockNotification(title, message));
    }

    internal static (string Title, string Message)? TryRender(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The payload must be an object with a string message; any other value kind, including
        // JSON null, returns null.
        if (!ProctoringPayloadJson.TryGetProperty(
                payload,
                "message",
                out var messageElement)
            || messageElement.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var rawMessage = messageElement.GetString();
        // The check runs on the raw text before normalization, and a flagged message is swapped
        // whole for FallbackText instead of being trimmed or partly masked.
        var message = ProctoringStudentFacingText.ContainsStudentRestrictedTerm(rawMessage)
            ? FallbackText
            : rawMessage;

        // When Normalize returns null, the whole render returns null, so nothing is shown for that
        // warning.
        return AlvaTo.Common.Text.CompactText.Normalize(
                message,
                MaxTrayMessageLength)
            is { } value
            ? (Title, value)
            : null;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before unsubscribing, so a second Dispose returns at once even if unsubscribing
        // throws.
        _disposed = true;
        try
        {
            _subscription?.Dispose();
        }
        catch (Exception ex)
        {
            // Idempotent unsubscribe — never fatal at shutdown.
            _logger.Debug(ex, "ProctoringWarningToastController: unsubscribe failed");
        }

        _subscription = null;
    }

    private sealed class Observer : IObserver<RpcEnvelope>
    {
        private readonly ProctoringWarningToastController _parent;

        public Observer(ProctoringWarningToastController parent)
        {
            _parent = parent;
        }

        public void OnCompleted()
        {
            // student.ui subscriptions never complete normally.
        }

        public void OnError(Exception error)
        {
            // Errors are logged at Warning, and the subscription stays in place until Dispose.
            _parent._logger.Warning(
                error,
                "ProctoringWarningToastController: subscription error");
        }

        public void OnNext(RpcEnvelope value)
        {
            _parent.HandleEnvelope(value);
        }
    }
}
