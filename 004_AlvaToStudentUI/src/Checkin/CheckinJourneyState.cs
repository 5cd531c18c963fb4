namespace AlvaTo.Student.UI.Checkin;

/// <summary>
/// Where the current session's check-in stands: the session's state, the confirmed client, and
/// whether the check-in was completed. Every change bumps <see cref="Revision"/> so late replies
/// can tell they are stale. Not thread-safe; the controller locks around it.
/// </summary>
public sealed class CheckinJourneyState
{
    private string? _state;

    public string? SessionId { get; private set; }

    /// <summary>The client whose consent was confirmed; null until then.</summary>
    public string? ClientId { get; private set; }

    public bool ConsentConfirmed { get; private set; }

    public bool Completed { get; private set; }

    public long Revision { get; private set; }

    /// <summary>
    /// The window belongs on screen once consent is confirmed while the session waits, runs or is
    /// paused; after completion only while it still waits.
    /// </summary>
    public bool ShouldOpen =>
        ConsentConfirmed && ClientId is not null
        && (_state == "waiting" || (!Completed && _state is "active" or "paused"));

    /// <summary>Records a session state; a different session starts a fresh journey.</summary>
    public void Observe(string sessionId, string state)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        if (SessionId != sessionId)
        {
            SessionId = sessionId;
            ClientId = null;
            ConsentConfirmed = false;
            Completed = false;
        }
        _state = state?.Trim().ToLowerInvariant();
        Revision++;
    }

    /// <summary>Confirms consent for the observed session; false for another session or no client.</summary>
    public bool Confirm(string sessionId, string clientId)
    {
        if (SessionId is null || SessionId != sessionId || string.IsNullOrWhiteSpace(clientId)) return false;
        if (ClientId != clientId) Completed = false;
        ClientId = clientId;
        ConsentConfirmed = true;
        Revision++;
        return true;
    }

    /// <summary>Marks the confirmed session and client completed; false for any other pair.</summary>
    public bool Complete(string sessionId, string clientId)
    {
        if (!ConsentConfirmed || SessionId != sessionId || ClientId != clientId) return false;
        Completed = true;
        Revision++;
        return true;
    }

    /// <summary>Withdraws consent and completion for the current session.</summary>
    public void Revoke()
    {
        ConsentConfirmed = false;
        Completed = false;
        ClientId = null;
        Revision++;
    }
}
