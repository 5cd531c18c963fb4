/*
 * Sends check-in commands over a pipe client, each bound to the session and client ids fixed at
 * construction. Replies are checked against those ids. The photo status reply must also be in
 * state waiting, active or paused with consentConfirmed true, or it throws. Screen-share replies
 * throw on an id mismatch, and a submission is rejected before sending if its ids differ. Timeouts
 * are 10 seconds for status queries, 30 for starting screen share and 45 for submission.
 */
using System.Text.Json;
using AlvaTo.Common.Ipc;

namespace AlvaTo.Common.Checkin;

public sealed class IpcCheckinPort
{
    private readonly IPipeClient _pipe;
    private readonly string _sessionId;
    private readonly string _clientId;

    public IpcCheckinPort(IPipeClient pipe, string sessionId, string clientId)
    {
        _pipe = pipe;
        _sessionId = sessionId;
        _clientId = clientId;
    }

    public async Task<bool> HasAcceptedPhotoAsync(CancellationToken ct)
    {
        var result = await _pipe.SendCommandAsync<JsonElement>(
            "proctoring.checkin.status",
            new { sessionId = _sessionId, clientId = _clientId },
            TimeSpan.FromSeconds(10),
            ct).ConfigureAwait(false);
        // Any failed check throws instead of returning false, so a caller can tell a changed or
        // unconsented session from a photo that is still pending.
        if (result.ValueKind != JsonValueKind.Object
            || !MatchesText(result, "sessionId", _sessionId)
            || !MatchesText(result, "clientId", _clientId)
            || (!MatchesText(result, "state", "waiting")
                && !MatchesText(result, "state", "active")
                && !MatchesText(result, "state", "paused"))
            || !result.TryGetProperty("consentConfirmed", out var consent)
            || consent.ValueKind != JsonValueKind.True)
        {
            throw new InvalidOperationException("Check-in photo receipt authority changed.");
        }
        // A missing photoAccepted, or any value other than JSON true, counts as not accepted.
        return result.TryGetProperty("photoAccepted", out var accepted)
            && accepted.ValueKind == JsonValueKind.True;
    }

    public async Task<CheckinScreenShareResult> StartScreenShareAsync(CancellationToken ct)
    {
        var result = await _pipe.SendCommandAsync<CheckinScreenShareResult>(
            "proctoring.checkin.screenshare.start",
            new { sessionId = _sessionId, clientId = _clientId },
            TimeSpan.FromSeconds(30),
            ct).ConfigureAwait(false);
        return Validate(result);
    }

    public async Task<CheckinScreenShareResult> GetScreenShareStatusAsync(CancellationToken ct)
    {
        var result = await _pipe.SendCommandAsync<CheckinScreenShareResult>(
            "proctoring.checkin.screenshare.status",
            new { sessionId = _sessionId, clientId = _clientId },
            TimeSpan.FromSeconds(10),
            ct).ConfigureAwait(false);
        return Validate(result);
    }

    public Task<CheckinSubmissionResult> SubmitAsync(
        CheckinSubmission submission,
        CancellationToken ct)
    {
        // The mismatch is returned as a faulted task instead of being thrown, so it surfaces only
        // when the caller awaits.
        if (submission.SessionId != _sessionId || submission.ClientId != _clientId)
        {
            return Task.FromException<CheckinSubmissionResult>(
                new InvalidOperationException("Check-in submission identity mismatch."));
        }
        // The submission reply is returned without the id check that Validate applies to
        // screen-share replies.
        return _pipe.SendCommandAsync<CheckinSubmissionResult>(
            "proctoring.checkin.submit",
            submission,
            TimeSpan.FromSeconds(45),
            ct);
    }

    private CheckinScreenShareResult Validate(CheckinScreenShareResult result)
    {
        if (result.SessionId != _sessionId || result.ClientId != _clientId)
        {
            throw new InvalidOperationException("Check-in screen result identity mismatch.");
        }
        return result;
    }

    /// <summary>
    /// True only for a string property with exactly the expected value; numbers, null or a missing
    /// property all fail.
    /// </summary>
    private static bool MatchesText(JsonElement value, string name, string expected)
        => value.TryGetProperty(name, out var item)
            && item.ValueKind == JsonValueKind.String
            && item.GetString() == expected;
}
