using System.Text.Json;
using AlvaTo.Common.Checkin;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Checkin;
using Microsoft.Extensions.Hosting;

namespace AlvaTo.Service.Ipc;

/// <summary>
/// Serves the check-in RPC methods. Every reply requires an open current session, sessionId and
/// clientId in params that match it, and confirmed consent for that session. Otherwise the reply is
/// a checkin_authority_required error.
/// </summary>
public sealed class CheckinFlowIpcHandlers : IHostedService
{
    private readonly ILocalIpcServer _ipc;
    private readonly ProctoringSessionContext _sessions;
    private readonly CheckinConsentState _consent;
    private readonly CheckinSubmissionService _submissions;
    private readonly Func<string, CancellationToken, Task<CheckinScreenShareResult>> _startShare;
    private readonly Func<string, CheckinScreenShareResult> _shareStatus;

    public CheckinFlowIpcHandlers(
        ILocalIpcServer ipc,
        ProctoringSessionContext sessions,
        CheckinConsentState consent,
        CheckinSubmissionService submissions,
        Func<string, CancellationToken, Task<CheckinScreenShareResult>> startShare,
        Func<string, CheckinScreenShareResult> shareStatus
    )
    {
        _ipc = ipc;
        _sessions = sessions;
        _consent = consent;
        _submissions = submissions;
        _startShare = startShare;
        _shareStatus = shareStatus;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _ipc.Register("proctoring.checkin.screenshare.start", StartShareAsync);
        _ipc.Register("proctoring.checkin.screenshare.status", GetShareAsync);
        _ipc.Register("proctoring.checkin.submit", SubmitAsync);
        return Task.CompletedTask;
    }

    private async Task<RpcEnvelope> StartShareAsync(RpcEnvelope request, CancellationToken ct)
    {
        var owner = _sessions.GetSnapshot();
        if (!IsAllowed(request.Params, owner.Session))
            return Denied(request);
        var share = await _startShare(owner.Session!.SessionId, ct).ConfigureAwait(false);
        // The share start is awaited, so the session can change meanwhile. The generation captured
        // before the await must still be current, or the share result is replaced by a denial.
        if (!StillAllowed(request.Params, owner.Generation))
            return Denied(request);
        return Reply(request, "response", share);
    }

    private Task<RpcEnvelope> GetShareAsync(RpcEnvelope request, CancellationToken ct)
    {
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
            // Params that fail to deserialize get the same authority denial, not a separate parse
            // error.
            submission = request.UnpackParams<CheckinSubmission>(RpcEnvelopeExtensions.CamelCaseOptions)!;
        }
        catch (JsonException)
        {
            return Denied(request);
        }
        // The screen sender must report ready for this exact session and client before submitting.
        if (!ShareReady(owner.Session!))
            return ShareDenied(request);
        var result = await _submissions.SubmitAsync(submission, ct).ConfigureAwait(false);
        if (!StillAllowed(request.Params, owner.Generation))
            return Denied(request);
        // Checked again because the sender can stop during the awaited submission. If it has
        // stopped, the reply is an error even though SubmitAsync has already completed.
        if (!ShareReady(owner.Session!))
            return ShareDenied(request);
        return Reply(request, "response", result);
    }

    private bool StillAllowed(JsonElement payload, long generation)
    {
        var current = _sessions.GetSnapshot();
        // Comparing generations catches a session that was replaced, even one with the same id,
        // between the two snapshots.
        return current.Generation == generation && IsAllowed(payload, current.Session);
    }

    /// <summary>
    /// Missing or non-string sessionId/clientId, or params that are not an object, read as null.
    /// </summary>
    private bool IsAllowed(JsonElement payload, ProctoringSessionSnapshot? current) =>
        current is not null
        && IsOpen(current.State)
        && current.SessionId == Text(payload, "sessionId")
        && current.ClientId == Text(payload, "clientId")
        && _consent.IsConfirmed(current.SessionId);

    /// <summary>
    /// Only these three states count as open, compared ignoring case. Any other state denies.
    /// </summary>
    private static bool IsOpen(string state) =>
        state.Equals("waiting", StringComparison.OrdinalIgnoreCase)
        || state.Equals("active", StringComparison.OrdinalIgnoreCase)
        || state.Equals("paused", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A ready share must name the same session and client, so a sender left running for another
    /// session does not qualify.
    /// </summary>
    private bool ShareReady(ProctoringSessionSnapshot current)
    {
        var share = _shareStatus(current.SessionId);
        return share.Ready
               && share.SessionId == current.SessionId
               && share.ClientId == current.ClientId;
    }

    private static string? Text(JsonElement payload, string name) =>
        payload.ValueKind == JsonValueKind.Object
        && payload.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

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

    private static RpcEnvelope Reply(RpcEnvelope request, string kind, object payload) =>
        RpcEnvelopeExtensions.WithParams<object>(
            request.Id, kind, request.Method, payload, RpcEnvelopeExtensions.CamelCaseOptions);

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
