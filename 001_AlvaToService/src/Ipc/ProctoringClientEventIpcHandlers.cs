/*
 * Registers four IPC methods and turns each accepted request into an event envelope with a fresh
 * id, which is published on the event bus. Every handler checks its params first and returns an
 * error envelope with a code and message when they fail. Otherwise it publishes and replies with
 * accepted = true. Check-in completion also needs the injected validator to approve the payload.
 */
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using Microsoft.Extensions.Hosting;
using Serilog;
using System.Text.Json;

namespace AlvaTo.Service.Ipc;

public sealed class ProctoringClientEventIpcHandlers : IHostedService
{
    private readonly ILocalIpcServer _ipc;
    private readonly IEventBus _events;
    private readonly ILogger _logger;
    /// <summary>
    /// Optional. When it is null, HandleCheckinCompletedAsync rejects every check-in, because the
    /// null-conditional Invoke yields null, which is not true.
    /// </summary>
    private readonly Func<JsonElement, bool>? _completionValidator;

    public ProctoringClientEventIpcHandlers(
        ILocalIpcServer ipc,
        IEventBus events,
        ILogger logger,
        Func<JsonElement, bool>? completionValidator = null)
    {
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _logger = logger?.ForContext<ProctoringClientEventIpcHandlers>() ?? throw new ArgumentNullException(nameof(logger));
        _completionValidator = completionValidator;
    }

    /// <summary>
    /// Registration happens only here, and StopAsync removes nothing.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _ipc.Register("proctoring.webNavigationBlocked", HandleWebNavigationBlockedAsync);
        _ipc.Register("proctoring.checkin.completed", HandleCheckinCompletedAsync);
        _ipc.Register("proctor.streamRequested", HandleStreamRequestedAsync);
        _ipc.Register("web.clientEvent", HandleWebClientEventAsync);
        _logger.Information("ProctoringClientEventIpcHandlers: {Blocked} / {Checkin} / {Stream} / {Client} registered",
            "proctoring.webNavigationBlocked",
            "proctoring.checkin.completed",
            "proctor.streamRequested",
            "web.clientEvent");
        return Task.CompletedTask;
    }

    private async Task<RpcEnvelope> HandleCheckinCompletedAsync(RpcEnvelope req, CancellationToken ct)
    {
        // Metadata is checked before the validator runs, so the validator only sees object
        // payloads with the four required fields.
        if (!HasCompletionMetadata(req.Params) || _completionValidator?.Invoke(req.Params) != true)
        {
            return BuildError(req.Id, "proctoring.checkin.completed", "checkin_not_authorized",
                "Current check-in completion was not authorized.");
        }
        // The full params object is published unchanged, including any fields beyond the four
        // checked ones.
        var eventEnv = Guid.NewGuid().ToString("N").WithParams(
            "event", "proctoring.checkin.completed", req.Params);
        _logger.Information("네이티브 체크인 완료 수신 — 이벤트 버스로 발행");
        await _events.PublishAsync(eventEnv, ct).ConfigureAwait(false);
        // The reply is built only after the publish completes, so a failing publish surfaces as an
        // exception rather than an accepted reply.
        return BuildOk(req.Id, "proctoring.checkin.completed", new { accepted = true });
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// photoOk and screenShareSupported must be literal JSON true, so
    /// {"photoOk":true,"screenShareSupported":"true"} fails because the second is a string, and a
    /// sessionId of "  " fails the whitespace check.
    /// </summary>
    private static bool HasCompletionMetadata(JsonElement payload)
    {
        return payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("sessionId", out var sessionId)
            && sessionId.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(sessionId.GetString())
            && payload.TryGetProperty("clientId", out var clientId)
            && clientId.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(clientId.GetString())
            && payload.TryGetProperty("photoOk", out var photoOk)
            && photoOk.ValueKind == JsonValueKind.True
            && payload.TryGetProperty("screenShareSupported", out var screenShareSupported)
            && screenShareSupported.ValueKind == JsonValueKind.True;
    }

    private async Task<RpcEnvelope> HandleWebNavigationBlockedAsync(RpcEnvelope req, CancellationToken ct)
    {
        // Unlike the other handlers, the published payload is the report built by the policy, not
        // the raw params.
        if (!Proctoring.ProctoringWebNavigationBlockedReportPolicy.TryCreateRequired(req.Params, out var report))
            return BuildError(req.Id, "proctoring.webNavigationBlocked", "bad_request", "reason and targetScheme are required.");
        var eventEnv = Guid.NewGuid().ToString("N").WithParams(
            "event", "proctoring.webNavigationBlocked", report);
        await _events.PublishAsync(eventEnv, ct).ConfigureAwait(false);
        return BuildOk(req.Id, "proctoring.webNavigationBlocked", new { accepted = true });
    }

    /// <summary>
    /// The UI sends this as a notification and ignores the reply. teacherId and sessionId must be
    /// non-blank strings; only those two are published.
    /// </summary>
    private async Task<RpcEnvelope> HandleStreamRequestedAsync(RpcEnvelope req, CancellationToken ct)
    {
        var teacherId = Text(req.Params, "teacherId");
        var sessionId = Text(req.Params, "sessionId");
        // Text returns null when the property is missing, is not a string, or the payload is not
        // an object, so a numeric teacherId is rejected just like a blank one.
        if (string.IsNullOrWhiteSpace(teacherId) || string.IsNullOrWhiteSpace(sessionId))
            return BuildError(req.Id, "proctor.streamRequested", "bad_request", "teacherId and sessionId are required.");
        var eventEnv = Guid.NewGuid().ToString("N").WithParams(
            "event", "proctor.streamRequested", new { teacherId, sessionId });
        await _events.PublishAsync(eventEnv, ct).ConfigureAwait(false);
        return BuildOk(req.Id, "proctor.streamRequested", new { accepted = true });
    }

    /// <summary>
    /// The UI sends the web page's event as the JSON text eventJson, as a notification. The text
    /// is published as received, without parsing.
    /// </summary>
    private async Task<RpcEnvelope> HandleWebClientEventAsync(RpcEnvelope req, CancellationToken ct)
    {
        var eventJson = Text(req.Params, "eventJson");
        // Only a missing or non-string eventJson is rejected; an empty or whitespace string is
        // still published.
        if (eventJson is null)
            return BuildError(req.Id, "web.clientEvent", "bad_request", "eventJson (string) is required.");
        var eventEnv = Guid.NewGuid().ToString("N").WithParams(
            "event", "web.clientEvent", new { eventJson });
        await _events.PublishAsync(eventEnv, ct).ConfigureAwait(false);
        return BuildOk(req.Id, "web.clientEvent", new { accepted = true });
    }

    /// <summary>
    /// Returns null unless the payload is an object holding a string property with exactly this
    /// name; the lookup is case-sensitive.
    /// </summary>
    private static string? Text(JsonElement payload, string name) =>
        payload.ValueKind == JsonValueKind.Object
        && payload.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static RpcEnvelope BuildOk(string id, string method, object payload)
        => id.WithParams("response", method, payload);

    /// <summary>
    /// Error replies reuse the request id and method, with kind "error" and a {code, message}
    /// payload.
    /// </summary>
    private static RpcEnvelope BuildError(string id, string method, string code, string message)
        => id.WithParams("error", method, new { code, message });
}
