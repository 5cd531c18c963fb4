/*
 * Turns proctoring timer sync events from the pipe into a short countdown segment in the tray
 * tooltip, and clears that segment when a mode or policy event names a mode other than Proctoring.
 * Start subscribes a nested observer to the pipe client once. Each envelope it receives goes to
 * HandleEnvelope, which filters by method and by the injected session check, renders the payload
 * with TryRender, and posts the tray update through the dispatcher. Property lookups fall back to
 * case-insensitive name matching. Dispose ends the subscription, and Start cannot run again
 * afterwards.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Student.UI.Bootstrap;
using Serilog;

namespace AlvaTo.Student.UI.Tray;

/// <summary>
/// Keeps the tray tooltip aligned with authoritative proctoring timer sync
/// events. The tray UI remains secondary to the lock-screen timer barrier, but
/// immediate local IPC replays prevent a stale "Exam" label after
/// restore/control-plane changes.
/// </summary>
[SupportedOSPlatform("windows5.1.2600")]
public sealed class ProctoringTimerSyncStatusController : IDisposable
{
    public const string EventMethod = "proctoring.timer.synced";
    private const string ProctoringMode = "Proctoring";

    private readonly IPipeClient _pipeClient;
    private readonly TrayIconController _tray;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger _logger;
    /// <summary>
    /// Decides whether a timer payload belongs to the session being shown; rejected payloads are
    /// only logged at Debug and leave the tooltip as it was.
    /// </summary>
    private readonly Func<JsonElement, bool> _isCurrentProctoringSession;
    private IDisposable? _subscription;
    private bool _disposed;

    public ProctoringTimerSyncStatusController(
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
        _logger = logger.ForContext<ProctoringTimerSyncStatusController>();
        // Without a predicate, every payload counts as current, so no timer event is dropped as
        // stale.
        _isCurrentProctoringSession = isCurrentProctoringSession ?? (static _ => true);
    }

    public void Start()
    {
        // Start after Dispose throws, and a second Start throws rather than adding a second
        // observer that would apply every event twice.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_subscription is not null)
        {
            throw new InvalidOperationException(
                "ProctoringTimerSyncStatusController: already started.");
        }

        _subscription = _pipeClient.SubscribeEvents(new Observer(this));
    }

    internal void HandleEnvelope(RpcEnvelope envelope)
    {
        // Methods other than the three cases fall through the switch with no effect.
        switch (envelope.Method)
        {
            case EventMethod:
                if (!_isCurrentProctoringSession(envelope.Params))
                {
                    _logger.Debug(
                        "stale proctoring.timer.synced ignored: {@PayloadShape}",
                        ProctoringPayloadLogShape.Describe(
                            envelope.Params,
                            new ProctoringPayloadLogField("sessionId", "sessionId")));
                    return;
                }

                HandleTimerSync(envelope.Params);
                break;
            // The two control events carry the mode under different property names, so each case
            // passes the name that event uses.
            case "mode.changed":
                ClearWhenModeLeavesProctoring(envelope.Params, "newMode");
                break;
            case "policy.updated":
                ClearWhenModeLeavesProctoring(envelope.Params, "mode");
                break;
        }
    }

    /// <summary>
    /// Returns null for a non-object payload or for a missing, non-integer or negative remainingMs,
    /// and the caller logs that as a parse failure; zero is accepted and renders as 00:00.
    /// </summary>
    internal static string? TryRender(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var remainingMs = TryGetInt64(payload, "remainingMs");
        if (remainingMs is null or < 0)
        {
            return null;
        }

        var clock = FormatRemaining(remainingMs.Value);
        // Either paused or isPaused, in any letter case, selects the paused form; a missing or
        // unreadable flag counts as running, so {remainingMs: 61001, paused: "1"} gives "Exam
        // paused 01:02" and without the flag gives "Exam 01:02 left".
        var paused = TryGetBool(payload, "paused", "isPaused") == true;
        return paused
            ? $"Exam paused {clock}"
            : $"Exam {clock} left";
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before unsubscribing, so a repeated Dispose returns at once even if the
        // unsubscribe below throws, which is logged at Debug and swallowed.
        _disposed = true;
        try
        {
            _subscription?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "ProctoringTimerSyncStatusController: unsubscribe failed");
        }

        _subscription = null;
    }

    private void HandleTimerSync(JsonElement payload)
    {
        var rendered = TryRender(payload);
        if (rendered is null)
        {
            _logger.Debug(
                "proctoring.timer.synced payload parse failed: {@PayloadShape}",
                ProctoringPayloadLogShape.Describe(
                    payload,
                    new ProctoringPayloadLogField("remainingMs", "remainingMs"),
                    new ProctoringPayloadLogField("paused", "paused")));
            return;
        }

        // The tray is updated only through the dispatcher; UpdateProctoringTimerStatus stores the
        // text and rebuilds the tooltip as the mode, timer and screen-share segments joined by
        // dashes.
        _dispatcher.Post(() => _tray.UpdateProctoringTimerStatus(rendered));
    }

    private void ClearWhenModeLeavesProctoring(JsonElement payload, string propertyName)
    {
        var mode = TryGetString(payload, propertyName);
        // A missing or non-string mode leaves the timer text alone, as does Proctoring in any
        // letter case; only an explicit other mode clears it.
        if (mode is null || string.Equals(
                mode,
                ProctoringMode,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Passing null removes the timer segment, so the tooltip falls back to the mode text plus
        // any screen-share text.
        _dispatcher.Post(() => _tray.UpdateProctoringTimerStatus(null));
    }

    private static string FormatRemaining(long remainingMs)
    {
        // Partial seconds round up, so 00:00 appears only for 0 ms: 999 ms shows 00:01, and 61001
        // ms becomes 62 seconds, shown as 01:02.
        var totalSeconds = remainingMs / 1000;
        if (remainingMs % 1000 != 0)
        {
            totalSeconds++;
        }

        var hours = totalSeconds / 3600;
        var minutes = (totalSeconds % 3600) / 60;
        var seconds = totalSeconds % 60;
        // Hours appear only from one hour up: 3600000 ms gives 01:00:00, while 3599000 ms gives
        // 59:59; the invariant culture keeps the output independent of the machine's culture.
        return hours > 0
            ? string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", hours, minutes, seconds)
            : string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", minutes, seconds);
    }

    /// <summary>
    /// JsonElement.TryGetProperty is case-sensitive. Sync/control-plane code
    /// already treats JSON payload names case-insensitively, so a notification
    /// formatter must apply the same tolerance instead of silently dropping the
    /// timer status if a producer emits `RemainingMs` or `Paused`.
    /// </summary>
    private static long? TryGetInt64(JsonElement payload, string propertyName)
    {
        if (!TryGetProperty(payload, propertyName, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out var result))
        {
            return null;
        }

        return result;
    }

    private static bool? TryGetBool(JsonElement payload, params string[] propertyNames)
    {
        // Compares each property against all accepted names, ignoring case; the caller has already
        // checked that the payload is an object.
        foreach (var property in payload.EnumerateObject())
        {
            if (!propertyNames.Any(name =>
                    string.Equals(name, property.Name, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // The first matching name decides the result. It reads true/false literals, the
            // strings "true"/"false" in any case, and 0 or 1 as a string or number; any other
            // value returns null without looking at later properties.
            return property.Value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String when bool.TryParse(property.Value.GetString(), out var parsed)
                    => parsed,
                JsonValueKind.String when int.TryParse(property.Value.GetString(), out var parsedInt)
                    && parsedInt is 0 or 1 => parsedInt == 1,
                JsonValueKind.Number when property.Value.TryGetInt32(out var value)
                    && value is 0 or 1 => value == 1,
                _ => null,
            };
        }

        return null;
    }

    private static string? TryGetString(JsonElement payload, string propertyName)
    {
        return TryGetProperty(payload, propertyName, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }

    private static bool TryGetProperty(
        JsonElement payload,
        string propertyName,
        out JsonElement value)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }

        // An exact-case match is tried first; only when it fails are the properties scanned
        // case-insensitively, and the first name that matches wins.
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
        private readonly ProctoringTimerSyncStatusController _parent;

        public Observer(ProctoringTimerSyncStatusController parent)
        {
            _parent = parent;
        }

        public void OnCompleted()
        {
            // Sentinel disposes on app shutdown.
        }

        /// <summary>
        /// Errors are logged at Warning only; the subscription is kept until Dispose.
        /// </summary>
        public void OnError(Exception error)
        {
            _parent._logger.Warning(
                error,
                "ProctoringTimerSyncStatusController: subscription error");
        }

        public void OnNext(RpcEnvelope value)
        {
            _parent.HandleEnvelope(value);
        }
    }
}
