/*
 * Forwards native proctoring violations from the in-process event bus to the proctoring event
 * channel. After StartAsync, every bus envelope goes through one router. The router picks one of
 * three forwarders, either by method name or by asking the sensor policy. Each forwarder first
 * resolves a session and an observation time, then builds an anonymous payload object and emits it
 * under one event name. Session and time come either from optional per-envelope control scopes or
 * from the shared session context and clock. Emit failures are logged and swallowed, except a
 * cancellation of the caller's token, which propagates back to the bus.
 */
using System.Text.Json;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Proctoring;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Backend;

public sealed class NativeProctoringViolationReporter : IHostedService
{
    /// <summary>
    /// Every violation kind, sensor ones included, is emitted under this single event name; the
    /// message type and detection type inside the payload tell them apart.
    /// </summary>
    private const string ProctoringEventName = "proctoring:event";
    private const string ProctorViolationMessageType = "PROCTOR_VIOLATION";
    private const string ProcessBlockedDetectionType = "APP_BLOCKED";
    private const string ProcessGuardSource = "windows_native.process_guard";
    private const string WebNavigationDetectionType = "BLOCKED_SITE_ACCESS";
    private const string WebNavigationSource = "windows_native.webview_navigation";

    private readonly IEventBus _events;
    private readonly IProctoringEventChannel _channel;
    private readonly ProctoringSessionContext _sessionContext;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// When present, this replaces the session context and clock as the source of session and
    /// timestamp for each envelope; see TryReadControl.
    /// </summary>
    private readonly NativeProctoringControlEventScopes? _controlScopes;
    /// <summary>
    /// Non-null exactly while subscribed; StartAsync checks it so the handler is never added twice.
    /// </summary>
    private IDisposable? _subscription;

    public NativeProctoringViolationReporter(
        IEventBus events,
        IProctoringEventChannel channel,
        ProctoringSessionContext sessionContext,
        ILogger logger,
        NativeObservationScopes scopes,
        TimeProvider? timeProvider = null,
        NativeProctoringControlEventScopes? controlScopes = null)
    {
        ArgumentNullException.ThrowIfNull(scopes);
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _sessionContext = sessionContext ?? throw new ArgumentNullException(nameof(sessionContext));
        // Because of the null-conditional call, a null logger skips ForContext and throws here;
        // otherwise log entries are tagged with this type as source context.
        _logger = logger?.ForContext<NativeProctoringViolationReporter>() ??
                  throw new ArgumentNullException(nameof(logger));
        // Observation times come from this clock only when no control scopes are given; without a
        // provider the system UTC clock is used.
        _time = timeProvider ?? TimeProvider.System;
        _controlScopes = controlScopes;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second StartAsync without a StopAsync in between returns at once, so each envelope
        // reaches this reporter at most once.
        if (_subscription is not null) return Task.CompletedTask;

        _subscription = _events.Subscribe(ForwardIfNativeProctoringViolationAsync);
        _logger.Information("NativeProctoringViolationReporter subscribed.");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Disposing detaches the handler, and clearing the field lets a later StartAsync subscribe
        // again.
        _subscription?.Dispose();
        _subscription = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Method names are compared ordinally, so a name differing only in case is not routed here and
    /// falls through to the sensor policy. An envelope matched neither by name nor by the policy is
    /// ignored without logging.
    /// </summary>
    private async Task ForwardIfNativeProctoringViolationAsync(RpcEnvelope envelope, CancellationToken ct)
    {
        if (string.Equals(envelope.Method, "tamper.process.blocked", StringComparison.Ordinal))
        {
            await ForwardProcessBlockedAsync(envelope, ct).ConfigureAwait(false);
            return;
        }

        if (string.Equals(envelope.Method, "proctoring.webNavigationBlocked", StringComparison.Ordinal))
        {
            await ForwardWebNavigationBlockedAsync(envelope, ct).ConfigureAwait(false);
            return;
        }

        // The policy decides from method and params whether this is a sensor guard violation; a
        // null result means nothing is sent.
        NativeProctoringSensorViolation? sensorViolation =
            NativeProctoringSensorViolationPolicy.TryCreate(envelope.Method, envelope.Params);
        if (sensorViolation is not null)
        {
            await ForwardNativeSensorGuardViolationAsync(envelope, sensorViolation, ct).ConfigureAwait(false);
        }
    }

    private async Task ForwardProcessBlockedAsync(RpcEnvelope envelope, CancellationToken ct)
    {
        JsonElement blocked = envelope.Params;
        // Process-block events are forwarded only when their own "mode" field equals "Proctoring"
        // in any letter case. This check runs before the session lookup, so other modes never
        // consult the control scopes.
        if (!IsProctoringMode(blocked)) return;

        // False means there is no scope for this envelope, or no reportable session, and the event
        // is dropped silently.
        if (!TryReadControl(envelope, out ProctoringSessionSnapshot session, out DateTimeOffset observedAt)) return;

        try
        {
            object payload = BuildProcessBlockedViolationPayload(blocked, session, observedAt);
            await _channel.EmitProctoringAsync(ProctoringEventName, payload, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's token is rethrown; an OperationCanceledException
            // raised while that token is still live goes to the warning below.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, whether from building the payload or emitting it, is logged with
            // the envelope method and id and then swallowed, so later events are still forwarded.
            _logger.Warning(
                ex,
                "NativeProctoringViolationReporter failed to forward {Method} id={Id}",
                envelope.Method,
                envelope.Id);
        }
    }

    private async Task ForwardWebNavigationBlockedAsync(RpcEnvelope envelope, CancellationToken ct)
    {
        // Navigation events have no mode filter; the session gate is the only condition.
        if (!TryReadControl(envelope, out ProctoringSessionSnapshot session, out DateTimeOffset observedAt)) return;

        try
        {
            object payload = BuildWebNavigationBlockedViolationPayload(envelope.Params, session, observedAt);
            await _channel.EmitProctoringAsync(ProctoringEventName, payload, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warning(
                ex,
                "NativeProctoringViolationReporter failed to forward {Method} id={Id}",
                envelope.Method,
                envelope.Id);
        }
    }

    private async Task ForwardNativeSensorGuardViolationAsync(
        RpcEnvelope envelope,
        NativeProctoringSensorViolation violation,
        CancellationToken ct)
    {
        // The violation was already built by the router, so only the session gate remains.
        if (!TryReadControl(envelope, out ProctoringSessionSnapshot session, out DateTimeOffset observedAt)) return;

        try
        {
            object payload = BuildNativeSensorGuardViolationPayload(violation, session, observedAt);
            await _channel.EmitProctoringAsync(ProctoringEventName, payload, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warning(
                ex,
                "NativeProctoringViolationReporter failed to forward {Method} id={Id}",
                envelope.Method,
                envelope.Id);
        }
    }

    /// <summary>
    /// With control scopes, the scope read for this envelope supplies both session and time, and
    /// here only its presence decides the result. Without them, the shared current session and the
    /// clock's current UTC time are used, and the session must pass IsReportableSession. On false,
    /// session may be null.
    /// </summary>
    private bool TryReadControl(
        RpcEnvelope envelope,
        out ProctoringSessionSnapshot? session,
        out DateTimeOffset observedAt)
    {
        if (_controlScopes is not null)
        {
            NativeProctoringControlEventScope? scope = _controlScopes.Read(envelope);
            session = scope?.Session;
            // For a null scope, observedAt is default(DateTimeOffset); callers never read it
            // because false is returned.
            observedAt = scope?.ObservedAt ?? default;
            return scope is not null;
        }

        session = _sessionContext.Current;
        observedAt = _time.GetUtcNow();
        return IsReportableSession(session);
    }

    private static object BuildProcessBlockedViolationPayload(
        JsonElement blocked,
        ProctoringSessionSnapshot session,
        DateTimeOffset observedAt)
    {
        // Each text field goes through the operator-facing text policy; "proctoring.whitelist" is
        // passed for reason and "Proctoring" for mode as the second argument.
        string processName = ProctoringOperatorFacingTextPolicy.NormalizeProcessName(TryGetString(blocked, "processName"));
        string reason = ProctoringOperatorFacingTextPolicy.NormalizeText(TryGetString(blocked, "reason"), "proctoring.whitelist");
        string mode = ProctoringOperatorFacingTextPolicy.NormalizeText(
            TryGetString(blocked, "mode"),
            "Proctoring");
        // killed is the nullable boolean read from the params, so the payload carries whatever the
        // reader yields for it.
        var details = new
        {
            message = $"Windows process policy blocked {processName}.",
            processName,
            killed = TryGetBool(blocked, "killed"),
            mode,
            reason,
            source = ProcessGuardSource
        };
        // Unix milliseconds, e.g. 1970-01-01T00:00:02.5Z becomes 2500.
        long observedAtMs = observedAt.ToUnixTimeMilliseconds();

        // Session and client ids sit at the top level, and the session id is repeated inside data.
        // The detection type is written under type, detectionType and detection_type, and the
        // details object under both details and detail, with the same value in each key. All three
        // builders share this shape.
        return new
        {
            messageType = ProctorViolationMessageType,
            sessionId = session.SessionId,
            clientId = session.ClientId,
            data = new
            {
                type = ProcessBlockedDetectionType,
                detectionType = ProcessBlockedDetectionType,
                detection_type = ProcessBlockedDetectionType,
                severity = "warning",
                timestamp = observedAtMs,
                source = ProcessGuardSource,
                details,
                detail = details,
                sessionId = session.SessionId
            }
        };
    }

    private static object BuildWebNavigationBlockedViolationPayload(
        JsonElement blocked,
        ProctoringSessionSnapshot session,
        DateTimeOffset observedAt)
    {
        // Every field in the details below is read from this report, built from the raw navigation
        // params.
        ProctoringWebNavigationBlockedReport report =
            ProctoringWebNavigationBlockedReportPolicy.CreateWithDefaults(blocked);
        long observedAtMs = observedAt.ToUnixTimeMilliseconds();
        var details = new
        {
            message = string.IsNullOrWhiteSpace(report.TargetHost)
                ? $"Blocked {report.TargetScheme} navigation in proctoring WebView."
                : $"Blocked navigation to {report.TargetHost} in proctoring WebView.",
            reason = report.Reason,
            targetScheme = report.TargetScheme,
            targetHost = report.TargetHost,
            targetOrigin = report.TargetOrigin,
            targetPath = report.TargetPath,
            redirectOrigin = report.RedirectOrigin,
            redirectPath = report.RedirectPath,
            source = WebNavigationSource
        };

        return new
        {
            messageType = ProctorViolationMessageType,
            sessionId = session.SessionId,
            clientId = session.ClientId,
            data = new
            {
                type = WebNavigationDetectionType,
                detectionType = WebNavigationDetectionType,
                detection_type = WebNavigationDetectionType,
                severity = "warning",
                timestamp = observedAtMs,
                source = WebNavigationSource,
                details,
                detail = details,
                sessionId = session.SessionId
            }
        };
    }

    /// <summary>
    /// Detection type, source and detail are taken straight from the violation, so unlike the other
    /// two builders this one adds no message and no fixed source constant.
    /// </summary>
    private static object BuildNativeSensorGuardViolationPayload(
        NativeProctoringSensorViolation violation,
        ProctoringSessionSnapshot session,
        DateTimeOffset observedAt)
    {
        long observedAtMs = observedAt.ToUnixTimeMilliseconds();
        return new
        {
            messageType = ProctorViolationMessageType,
            sessionId = session.SessionId,
            clientId = session.ClientId,
            data = new
            {
                type = violation.DetectionType,
                detectionType = violation.DetectionType,
                detection_type = violation.DetectionType,
                severity = "warning",
                timestamp = observedAtMs,
                source = violation.Source,
                details = violation.Detail,
                detail = violation.Detail,
                sessionId = session.SessionId
            }
        };
    }

    /// <summary>
    /// Example: state "Paused" with a non-blank client id passes, while state "ended" or a blank
    /// client id fails. This check is used only when no control scopes are configured.
    /// </summary>
    private static bool IsReportableSession(ProctoringSessionSnapshot? session)
        => session is not null
            && !string.IsNullOrWhiteSpace(session.ClientId)
            && (string.Equals(session.State, "active", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(session.State, "paused", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// If the reader yields null for "mode", the comparison fails and the event is dropped.
    /// </summary>
    private static bool IsProctoringMode(JsonElement payload)
        => string.Equals(
            TryGetString(payload, "mode"),
            "Proctoring",
            StringComparison.OrdinalIgnoreCase);

    private static string? TryGetString(JsonElement el, string name)
        => JsonPayloadFieldReader.TryGetScalarString(el, name);

    private static bool? TryGetBool(JsonElement el, string name)
        => JsonPayloadFieldReader.TryGetBoolean(el, name);

    private static int? TryGetInt(JsonElement el, string name)
        => JsonPayloadFieldReader.TryGetInt32(el, name);
}
