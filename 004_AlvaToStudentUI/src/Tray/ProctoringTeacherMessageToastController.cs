/*
 * Turns teacher preset messages broadcast by the host into tray notifications for the student.
 * Start subscribes an observer. HandleEnvelope drops other methods and any events rejected by the
 * optional current-session predicate. TryRender then validates the metadata fields and screens the
 * preset text, replacing text that contains a restricted term with a fallback sentence. Malformed
 * payloads are logged at Debug by field kind only, and Dispose ends the subscription.
 */
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Student.UI.Bootstrap;
using Serilog;

namespace AlvaTo.Student.UI.Tray;

/// <summary>
/// Shows teacher-authored preset messages as a transient student tray notification.
/// This intentionally does not establish admin authority or bypass proctoring write guards.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
public sealed class ProctoringTeacherMessageToastController : IDisposable
{
    /// <summary>Host broadcast method for teacher proctoring messages.</summary>
    public const string EventMethod = "proctoring.teacher-message.received";

    /// <summary>
    /// Shown instead of the teacher's text whenever that text contains a restricted term.
    /// </summary>
    internal const string FallbackText = ProctoringStudentFacingText.TeacherMessageFallbackText;

    /// <summary>
    /// Limit passed to CompactText.Normalize for the displayed message text.
    /// </summary>
    private const int MaxTrayMessageLength = 240;
    /// <summary>
    /// Limit passed when checking the id and timestamp fields; their normalized values are only
    /// tested for null and then discarded.
    /// </summary>
    private const int MaxMetadataLength = 500;
    private const string Title = "AlvaTo proctoring";

    private readonly IPipeClient _pipeClient;
    private readonly TrayIconController _tray;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger _logger;
    private readonly Func<JsonElement, bool>? _isCurrentProctoringSession;
    private IDisposable? _subscription;
    private bool _disposed;

    public ProctoringTeacherMessageToastController(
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
        _logger = logger.ForContext<ProctoringTeacherMessageToastController>();
        _isCurrentProctoringSession = isCurrentProctoringSession;
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_subscription is not null)
        {
            throw new InvalidOperationException(
                "ProctoringTeacherMessageToastController: already started.");
        }

        _subscription = _pipeClient.SubscribeEvents(new Observer(this));
    }

    internal void HandleEnvelope(RpcEnvelope envelope)
    {
        if (!string.Equals(envelope.Method, EventMethod, StringComparison.Ordinal))
        {
            return;
        }

        // Checked before parsing, so another session's messages never reach the tray or the
        // parse-failure log.
        if (_isCurrentProctoringSession is not null
            && !_isCurrentProctoringSession(envelope.Params))
        {
            return;
        }

        var rendered = TryRender(envelope.Params);
        if (rendered is null)
        {
            // The log label text maps to the presetText property; values are never logged, only
            // their JSON kinds.
            _logger.Debug(
                "proctoring.teacher-message.received payload parse failed: {@PayloadShape}",
                ProctoringPayloadLogShape.Describe(
                    envelope.Params,
                    new ProctoringPayloadLogField("messageId", "messageId"),
                    new ProctoringPayloadLogField("presetId", "presetId"),
                    new ProctoringPayloadLogField("text", "presetText"),
                    new ProctoringPayloadLogField("sentAt", "sentAt")));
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

        // All three metadata fields must be present strings that Normalize does not turn into
        // null; any failure rejects the payload.
        if (!HasString(payload, "messageId")
            || !HasString(payload, "presetId")
            || !HasString(payload, "sentAt"))
        {
            return null;
        }

        if (!ProctoringPayloadJson.TryGetProperty(payload, "presetText", out var textProperty)
            || textProperty.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var text = textProperty.GetString();
        // The screen runs on the raw text before normalizing, so a restricted term anywhere swaps
        // in FallbackText. For example, text containing suspicious is shown as "Teacher message
        // unavailable. Please ask your teacher."
        var message = AlvaTo.Common.Text.CompactText.Normalize(ProctoringStudentFacingText.ContainsStudentRestrictedTerm(text) ? FallbackText : text, MaxTrayMessageLength);
        // If Normalize returns null, no notification is shown and the caller logs the payload
        // shape.
        return message is null ? null : (Title, message);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Marked before unsubscribing, so a second Dispose returns early even if the first
        // unsubscribe threw.
        _disposed = true;
        try
        {
            _subscription?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "ProctoringTeacherMessageToastController: unsubscribe failed");
        }

        _subscription = null;
    }

    /// <summary>
    /// Presence test only: the property must be a string, found with the case-insensitive fallback,
    /// that Normalize with MaxMetadataLength keeps non-null.
    /// </summary>
    private static bool HasString(JsonElement payload, string propertyName)
    {
        return ProctoringPayloadJson.TryGetProperty(payload, propertyName, out var property)
            && property.ValueKind == JsonValueKind.String
            && AlvaTo.Common.Text.CompactText.Normalize(
                property.GetString(),
                MaxMetadataLength) is not null;
    }

    /// <summary>
    /// Forwards each envelope to HandleEnvelope; completion is ignored and stream errors are logged
    /// at Warning.
    /// </summary>
    private sealed class Observer : IObserver<RpcEnvelope>
    {
        private readonly ProctoringTeacherMessageToastController _parent;

        public Observer(ProctoringTeacherMessageToastController parent)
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
                "ProctoringTeacherMessageToastController: subscription error");
        }

        public void OnNext(RpcEnvelope value)
            => _parent.HandleEnvelope(value);
    }
}
