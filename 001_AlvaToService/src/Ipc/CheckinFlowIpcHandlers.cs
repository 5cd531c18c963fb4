/*
 * Serves the proctoring check-in steps over local IPC: starting and reading the screen share,
 * submitting the check-in, reading status and confirming consent. Share and submit requests must
 * name the current open session and client with confirmed consent. That check runs on a snapshot
 * taken before any await and again after it, requiring the generation to be unchanged, so a caller
 * whose session was replaced meanwhile gets a denial. Status and consent confirmation apply their
 * own checks because they run before consent exists. Submission also needs the screen share to be
 * ready for the same session and client, both before and after the submit call.
 */
using System.Text.Json;
using AlvaTo.Common.Checkin;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Checkin;
using Microsoft.Extensions.Hosting;

namespace AlvaTo.Service.Ipc;

public sealed class CheckinFlowIpcHandlers : IHostedService
{
    private readonly ILocalIpcServer _ipc;
    private readonly ProctoringSessionContext _sessions;
    private readonly CheckinConsentState _consent;
    private readonly CheckinSubmissionService _submissions;
    /// <summary>
    /// Starts the share for a session id. It is awaited between the authority check and its
    /// generation recheck.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<CheckinScreenShareResult>> _startShare;
    /// <summary>
    /// Reads the share state for a session id without awaiting. Its result is both the status reply
    /// and the input to ShareReady.
    /// </summary>
    private readonly Func<string, CheckinScreenShareResult> _shareStatus;
    /// <summary>
    /// Optional. When it is absent, Status reports null for every sensor consent field.
    /// </summary>
    private readonly MutableConsentProvider? _consentProvider;

    public CheckinFlowIpcHandlers(
        ILocalIpcServer ipc,
        ProctoringSessionContext sessions,
        CheckinConsentState consent,
        CheckinSubmissionService submissions,
        Func<string, CancellationToken, Task<CheckinScreenShareResult>> startShare,
        Func<string, CheckinScreenShareResult> shareStatus,
        MutableConsentProvider? consentProvider = null
    )
    {
        _ipc = ipc;
        _sessions = sessions;
        _consent = consent;
        _submissions = submissions;
        _startShare = startShare;
        _shareStatus = shareStatus;
        _consentProvider = consentProvider;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The share and submit method names are literal strings, while status and consent use
        // ProctoringIpcMethods constants. Clients must send exactly these names.
        _ipc.Register("proctoring.checkin.screenshare.start", StartShareAsync);
        _ipc.Register("proctoring.checkin.screenshare.status", GetShareAsync);
        _ipc.Register("proctoring.checkin.submit", SubmitAsync);
        _ipc.Register(ProctoringIpcMethods.CheckinStatus, GetStatusAsync);
        _ipc.Register(ProctoringIpcMethods.CheckinConsentConfirm, ConfirmConsentAsync);
        return Task.CompletedTask;
    }

    private async Task<RpcEnvelope> StartShareAsync(RpcEnvelope request, CancellationToken ct)
    {
        // Session and generation are read together, so the check after the await can detect a
        // replaced session even when the ids are the same.
        var owner = _sessions.GetSnapshot();
        if (!IsAllowed(request.Params, owner.Session))
            return Denied(request);
        // IsAllowed has already rejected a null session. The share is started before the recheck,
        // so a failed recheck denies the reply but does not undo the start.
        var share = await _startShare(owner.Session!.SessionId, ct).ConfigureAwait(false);
        if (!StillAllowed(request.Params, owner.Generation))
            return Denied(request);
        return Reply(request, "response", share);
    }

    private Task<RpcEnvelope> GetShareAsync(RpcEnvelope request, CancellationToken ct)
    {
        // Nothing is awaited between the check and the read, so this handler reads Current
        // directly and needs no generation recheck.
        ct.ThrowIfCancellationRequested();
        var current = _sessions.Current;
        return Task.FromResult(
            IsAllowed(request.Params, current)
                ? Reply(request, "response", _shareStatus(current!.SessionId))
                : Denied(request)
        );
    }

    private async Task<RpcEnvelope> SubmitAsync(RpcEnvelope request, CancellationToken ct)
    {
        var owner = _sessions.GetSnapshot();
        if (!IsAllowed(request.Params, owner.Session))
            return Denied(request);
        CheckinSubmission submission;
        try
        {
            // Malformed params throw JsonException. They get the generic authority denial, not a
            // separate error code.
            submission = request.UnpackParams<CheckinSubmission>(RpcEnvelopeExtensions.CamelCaseOptions)!;
        }
        catch (JsonException)
        {
            return Denied(request);
        }
        // The share is checked before submitting so nothing is submitted without a running sender,
        // and again below because the sender can stop during the await.
        if (!ShareReady(owner.Session!))
            return ShareDenied(request);
        var result = await _submissions.SubmitAsync(submission, ct).ConfigureAwait(false);
        if (!StillAllowed(request.Params, owner.Generation))
            return Denied(request);
        if (!ShareReady(owner.Session!))
            return ShareDenied(request);
        return Reply(request, "response", result);
    }

    /// <summary>
    /// Status is read before consent, so it does not require confirmed consent. The caller names
    /// the session, the client or both, and each one named must be the current one; the reply
    /// always carries the current ids, which callers compare themselves.
    /// </summary>
    private Task<RpcEnvelope> GetStatusAsync(RpcEnvelope request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Text returns null for a missing or non-string value, so an id sent as a number counts as
        // not named.
        var sessionId = Text(request.Params, "sessionId");
        var clientId = Text(request.Params, "clientId");
        var owner = _sessions.GetSnapshot();
        // Example: only a sessionId equal to the current one gives a status reply; naming neither
        // id, or naming a clientId that differs, is denied.
        if (owner.Session is null
            || (sessionId is null && clientId is null)
            || (sessionId is not null && sessionId != owner.Session.SessionId)
            || (clientId is not null && clientId != owner.Session.ClientId))
            return Task.FromResult(Denied(request));
        return Task.FromResult(Reply(request, "response", Status(owner.Session, owner.Generation)));
    }

    /// <summary>
    /// Params that do not read as a confirmation get the same authority denial as a refused
    /// confirmation. An accepted one is answered with the status and announced as
    /// proctoring.checkin.consent.confirmed, carrying the same status.
    /// </summary>
    private async Task<RpcEnvelope> ConfirmConsentAsync(RpcEnvelope request, CancellationToken ct)
    {
        var confirmation = CheckinConsentConfirmation.Read(request.Params);
        // A false result from Confirm gives the same authority denial as params that could not be
        // read.
        if (confirmation is null || !_consent.Confirm(confirmation))
            return Denied(request);
        // The session may have moved on since Confirm checked it; the status must be of that one.
        var owner = _sessions.GetSnapshot();
        if (owner.Session is null || owner.Generation != confirmation.SessionGeneration)
            return Denied(request);
        var status = Status(owner.Session!, owner.Generation);
        // The event goes out before the reply. If broadcasting throws, the exception leaves the
        // handler and no reply envelope is returned.
        await _ipc.BroadcastEventAsync(
            RpcEnvelopeExtensions.WithParams<object>(
                Guid.NewGuid().ToString("N"), "event", ProctoringIpcMethods.CheckinConsentConfirmed, status,
                RpcEnvelopeExtensions.CamelCaseOptions),
            ct).ConfigureAwait(false);
        return Reply(request, "response", status);
    }

    /// <summary>
    /// The check-in status of the current session. The consent fields are null when no consent
    /// provider was given.
    /// </summary>
    private object Status(ProctoringSessionSnapshot session, long generation)
    {
        // A single provider snapshot feeds all four sensor fields, so they agree on one consent
        // generation.
        var consent = _consentProvider?.GetSnapshot();
        return new
        {
            sessionId = session.SessionId,
            clientId = session.ClientId,
            sessionGeneration = generation,
            state = session.State,
            consentConfirmed = _consent.IsConfirmed(session.SessionId),
            photoAccepted = session.ClientId is { } client && _submissions.HasAcceptedPhoto(session.SessionId, client),
            micAnalysis = consent?.Consent.MicAnalysis,
            behaviorReporting = consent?.Consent.BehaviorReporting,
            consentGeneration = consent?.Generation,
            sensorConsent = consent?.Consent,
        };
    }

    /// <summary>
    /// Example: generation 7 at the first check and 8 after the await is denied, even when the ids
    /// and consent still match.
    /// </summary>
    private bool StillAllowed(JsonElement payload, long generation)
    {
        var current = _sessions.GetSnapshot();
        return current.Generation == generation && IsAllowed(payload, current.Session);
    }

    /// <summary>
    /// Both ids are compared by exact string equality with the params' string values. Consent must
    /// be confirmed for the session being checked.
    /// </summary>
    private bool IsAllowed(JsonElement payload, ProctoringSessionSnapshot? current) =>
        current is not null
        && IsOpen(current.State)
        && current.SessionId == Text(payload, "sessionId")
        && current.ClientId == Text(payload, "clientId")
        && _consent.IsConfirmed(current.SessionId);

    /// <summary>
    /// Only these three states count as open, compared case-insensitively; any other state denies.
    /// </summary>
    private static bool IsOpen(string state) =>
        state.Equals("waiting", StringComparison.OrdinalIgnoreCase)
        || state.Equals("active", StringComparison.OrdinalIgnoreCase)
        || state.Equals("paused", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The share must be Ready and report the same session and client, so a status left over from
    /// another client does not count.
    /// </summary>
    private bool ShareReady(ProctoringSessionSnapshot current)
    {
        var share = _shareStatus(current.SessionId);
        return share.Ready
               && share.SessionId == current.SessionId
               && share.ClientId == current.ClientId;
    }

    /// <summary>
    /// Returns null unless the payload is an object whose named property is a JSON string.
    /// </summary>
    private static string? Text(JsonElement payload, string name) =>
        payload.ValueKind == JsonValueKind.Object
        && payload.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Every authority failure, including unreadable params, gets this one code, so a caller cannot
    /// tell which condition failed.
    /// </summary>
    private static RpcEnvelope Denied(RpcEnvelope request) =>
        Reply(
            request,
            "error",
            new { code = "checkin_authority_required", message = "Current open session and consent required." }
        );

    private static RpcEnvelope ShareDenied(RpcEnvelope request) =>
        Reply(
            request,
            "error",
            new { code = "screen_share_required", message = "Current screen sender must be running." }
        );

    /// <summary>
    /// The reply echoes the request's id and method so the caller can match it to its request.
    /// </summary>
    private static RpcEnvelope Reply(RpcEnvelope request, string kind, object payload) =>
        RpcEnvelopeExtensions.WithParams<object>(
            request.Id, kind, request.Method, payload, RpcEnvelopeExtensions.CamelCaseOptions);

    /// <summary>
    /// Stopping does nothing, so the handlers stay registered with the IPC server.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
