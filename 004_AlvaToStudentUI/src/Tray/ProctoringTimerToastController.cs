/*
 * Turns proctoring timer change events from the pipe into tray notifications announcing a time
 * extension, a start countdown or an end countdown. Start subscribes a nested observer once.
 * HandleEnvelope keeps only this event method, drops payloads the injected session check rejects,
 * renders the title and message with TryRender, and posts ShowBlockNotification through the
 * dispatcher. Stale or unrenderable payloads are logged at Debug and show nothing. Dispose ends
 * the subscription.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Student.UI.Bootstrap;
using Serilog;

namespace AlvaTo.Student.UI.Tray;

/// <summary>
/// Portal quick time controls use dedicated proctoring countdown
/// channels. Supervisor stages those payloads as screen-only timer updates; this
/// controller keeps the tray surface as a passive mirror.
/// </summary>
[SupportedOSPlatform("windows5.1.2600")]
public sealed class ProctoringTimerToastController : IDisposable
{
    public const string EventMethod = "proctoring.timer.changed";

    /// <summary>
    /// Every notification this class shows uses this title; only the message varies by kind.
    /// </summary>
    private const string Title = "AlvaTo proctoring";
    /// <summary>
    /// Kinds are compared after trimming and lower-casing, so these values must stay lowercase to
    /// match anything.
    /// </summary>
    private const string ExtendTimeKind = "extend-time";
    private const string StartCountdownKind = "start-countdown";
    private const string AutoEndCountdownKind = "auto-end-countdown";

    private readonly IPipeClient _pipeClient;
    private readonly TrayIconController _tray;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger _logger;
    private readonly Func<JsonElement, bool> _isCurrentProctoringSession;
    private IDisposable? _subscription;
    private bool _disposed;

    public ProctoringTimerToastController(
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
        _logger = logger.ForContext<ProctoringTimerToastController>();
        // Without a predicate, every payload is treated as belonging to the current session.
        _isCurrentProctoringSession = isCurrentProctoringSession ?? (static _ => true);
    }

    public void Start()
    {
        // Start is single-use: it throws after Dispose and on a second call, so one controller
        // never shows each toast twice.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_subscription is not null)
        {
            throw new InvalidOperationException(
                "ProctoringTimerToastController: already started.");
        }

        _subscription = _pipeClient.SubscribeEvents(new Observer(this));
    }

    internal void HandleEnvelope(RpcEnvelope envelope)
    {
        // Other methods on the shared event stream are ignored without logging.
        if (envelope.Method != EventMethod)
        {
            return;
        }

        // A payload the session check rejects is logged at Debug and shows no toast.
        if (!_isCurrentProctoringSession(envelope.Params))
        {
            _logger.Debug(
                "stale proctoring.timer.changed ignored: {@PayloadShape}",
                ProctoringPayloadLogShape.Describe(
                    envelope.Params,
                    new ProctoringPayloadLogField("sessionId", "sessionId")));
            return;
        }

        var rendered = TryRender(envelope.Params);
        if (rendered is null)
        {
            _logger.Debug(
                "proctoring.timer.changed payload parse failed: {@PayloadShape}",
                ProctoringPayloadLogShape.Describe(
                    envelope.Params,
                    new ProctoringPayloadLogField("kind", "kind"),
                    new ProctoringPayloadLogField("value", "value")));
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

        // Both kind (a string) and value (a whole number that fits an int and is above zero) are
        // required; a missing field, 2.5, 0 or -3 all give null.
        if (!TryGetProperty(payload, "kind", out var kindElement)
            || kindElement.ValueKind != JsonValueKind.String
            || !TryGetProperty(payload, "value", out var valueElement)
            || valueElement.ValueKind != JsonValueKind.Number
            || !valueElement.TryGetInt32(out var value)
            || value <= 0)
        {
            return null;
        }

        // Example: kind " Extend-Time " with value 5 gives "Exam time extended by 5 minutes.", and
        // start-countdown with 1 gives "Exam starts in 1 second."; an unknown kind returns null
        // and is logged as a parse failure.
        return kindElement.GetString()?.Trim().ToLowerInvariant() switch
        {
            ExtendTimeKind => (
                Title,
                $"Exam time extended by {FormatUnit(value, "minute")}."),
            StartCountdownKind => (
                Title,
                $"Exam starts in {FormatUnit(value, "second")}."),
            AutoEndCountdownKind => (
                Title,
                $"Exam ends in {FormatUnit(value, "second")}."),
            _ => null,
        };
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Marked disposed first, so a repeat call returns immediately; a throwing unsubscribe is
        // logged at Debug and swallowed.
        _disposed = true;
        try
        {
            _subscription?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "ProctoringTimerToastController: unsubscribe failed");
        }

        _subscription = null;
    }

    private static string FormatUnit(int value, string unit)
    {
        // Only exactly 1 takes the singular; callers never pass 0 or less because TryRender
        // rejects those values.
        return value == 1 ? $"1 {unit}" : $"{value} {unit}s";
    }

    private static bool TryGetProperty(
        JsonElement payload,
        string propertyName,
        out JsonElement value)
    {
        // Exact-case lookup comes first, then a case-insensitive scan where the first matching
        // name wins; TryRender checks that the payload is an object before calling this.
        if (payload.TryGetProperty(propertyName, out value))
        {
            return true;
        }

        foreach (var property in payload.EnumerateObject())
        {
            if (!string.Equals(
                    property.Name,
                    propertyName,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            value = property.Value;
            return true;
        }

        value = default;
        return false;
    }

    private sealed class Observer : IObserver<RpcEnvelope>
    {
        private readonly ProctoringTimerToastController _parent;

        public Observer(ProctoringTimerToastController parent)
        {
            _parent = parent;
        }

        public void OnCompleted()
        {
            // Sentinel disposes on app shutdown.
        }

        public void OnError(Exception error)
        {
            // Subscription errors are logged at Warning and do not dispose the subscription.
            _parent._logger.Warning(
                error,
                "ProctoringTimerToastController: subscription error");
        }

        public void OnNext(RpcEnvelope value)
        {
            _parent.HandleEnvelope(value);
        }
    }
}
