/*
 * Exposes the current proctoring session and client ids for media work, but only while the session
 * state is waiting, active or paused, and checks that the stored token belongs to that client.
 */
using AlvaTo.Service.Auth;

namespace AlvaTo.Service.Backend;

public sealed class ProctoringMediaContext
{
    private readonly ProctoringSessionContext _sessions;
    private readonly ITokenStore _tokens;

    public ProctoringMediaContext(ProctoringSessionContext sessions, ITokenStore tokens)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
    }

    public (string? SessionId, string? ClientId) GetCurrent()
    {
        var (sessionId, clientId, _) = GetSnapshot();
        return (sessionId, clientId);
    }

    /// <summary>
    /// For a missing id or any other state, both ids are null but the real version is still
    /// returned, so snapshots stay comparable; state matching ignores case.
    /// </summary>
    public (string? SessionId, string? ClientId, long Version) GetSnapshot()
    {
        var (session, version) = _sessions.GetSnapshot();
        if (session is null ||
            string.IsNullOrWhiteSpace(session.SessionId) ||
            string.IsNullOrWhiteSpace(session.ClientId) ||
            (!string.Equals(session.State, "waiting", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(session.State, "active", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(session.State, "paused", StringComparison.OrdinalIgnoreCase)))
        {
            return (null, null, version);
        }

        return (session.SessionId, session.ClientId, version);
    }

    public async Task<bool> IsAuthenticatedAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // The first snapshot is compared with a second one taken after the token await.
        var expected = GetSnapshot();
        if (expected.SessionId is null || expected.ClientId is null)
            return false;

        var token = await _tokens.GetAsync(ct).ConfigureAwait(false);
        var current = GetSnapshot();
        var identity = JwtClaimsParser.GetIdentity(token);
        // Tuple equality covers both ids and the version, so a session change during the token
        // fetch returns false.
        return expected == current &&
               identity is not null &&
               string.Equals(identity.ClientId, expected.ClientId, StringComparison.Ordinal);
    }
}
