/*
 * Records whether the current proctoring session has confirmed check-in consent. When the
 * confirmation carries permission evidence, it also writes those permission flags into the shared
 * consent provider and remembers which session owns that grant. Confirm stamps the session, client
 * and consent generation, and IsConfirmed holds only while all three still match an open session.
 * Session and consent events, Clear and ClearIfOwned withdraw the confirmation and revoke the five
 * media and reporting flags when this object granted them. One lock guards all state, and methods
 * re-enter it when calling each other.
 */
using AlvaTo.Common.Bridge;
using AlvaTo.Common.Checkin;
using AlvaTo.Service.Backend;

namespace AlvaTo.Service.Checkin;

public sealed class CheckinConsentState : IDisposable
{
    private readonly ProctoringSessionContext _sessions;
    private readonly MutableConsentProvider _consent;
    /// <summary>
    /// Session and client of the last successful Confirm, plus the consent generation current then;
    /// IsConfirmed needs all three to still match.
    /// </summary>
    private string? _sessionId;
    private string? _clientId;
    private long _consentGeneration;
    /// <summary>
    /// Owner of a permission grant written by Confirm; non-null means Clear must revoke the flags.
    /// The two generations identify the exact confirmation, so ClearIfOwned touches only its own
    /// grant.
    /// </summary>
    private string? _permissionSessionId;
    private string? _permissionClientId;
    private long _permissionSessionGeneration;
    private long _permissionRequestGeneration;
    private readonly object _gate = new();

    public CheckinConsentState(ProctoringSessionContext sessions, MutableConsentProvider consent)
    {
        _sessions = sessions;
        _consent = consent;
        _consent.Changed += OnConsentChanged;
        _sessions.Changed += OnSessionChanged;
    }

    public bool Confirm(CheckinConsentConfirmation confirmation)
    {
        ArgumentNullException.ThrowIfNull(confirmation);
        lock (_gate)
        {
            // Session and generation are read together; a confirmation built against an older
            // generation is refused even when the ids match.
            var (snapshot, sessionGeneration) = _sessions.GetSnapshot();
            if (snapshot is null || snapshot.SessionId != confirmation.SessionId ||
                snapshot.ClientId != confirmation.ClientId ||
                sessionGeneration != confirmation.SessionGeneration || string.IsNullOrWhiteSpace(snapshot.ClientId) ||
                !IsOpen(snapshot.State))
                return false;
            var permissionEvidence = confirmation.ProctoringPermissions;
            if (permissionEvidence is not null)
            {
                var current = _consent.GetSnapshot();
                // Only the five permission flags are replaced; other consent settings keep their
                // current values.
                var withPermissions = current.Consent with
                {
                    CameraAnalysis = permissionEvidence.CameraAnalysis,
                    MicAnalysis = permissionEvidence.MicAnalysis,
                    BehaviorReporting = permissionEvidence.BehaviorReporting,
                    CameraStream = permissionEvidence.CameraStream,
                    MicStream = permissionEvidence.MicStream
                };
                // Written against the generation the evidence was based on, so any consent change
                // made since then fails the whole confirmation.
                if (!_consent.TryUpdate(withPermissions, permissionEvidence.ConsentGeneration)) return false;
                _permissionSessionId = snapshot.SessionId;
                _permissionClientId = snapshot.ClientId;
                _permissionSessionGeneration = confirmation.SessionGeneration;
                _permissionRequestGeneration = permissionEvidence.ConsentGeneration;
                // A close/create race can occur after validation but before
                // the grant is recorded.  Revoke our own temporary grant so
                // it cannot survive for a later Activate on a new session.
                if (_sessions.GetSnapshot().Generation != confirmation.SessionGeneration)
                {
                    Clear();
                    return false;
                }
            }
            _sessionId = snapshot.SessionId;
            _clientId = snapshot.ClientId;
            // Read after the update so the stamp includes the grant just written; an earlier read
            // would make IsConfirmed fail at once.
            _consentGeneration = _consent.GetSnapshot().Generation;
        }
        // Checked again after the lock is released; a session change in that gap turns the result
        // false.
        return _sessions.GetSnapshot().Generation == confirmation.SessionGeneration &&
            IsConfirmed(confirmation.SessionId);
    }

    /// <summary>
    /// True only for an open current session whose id and client match the last confirmation and
    /// whose consent generation has not moved since.
    /// </summary>
    public bool IsConfirmed(string sessionId)
    {
        lock (_gate)
        {
            var snapshot = _sessions.Current;
            return snapshot is not null && snapshot.SessionId == sessionId &&
                _sessionId == sessionId && _clientId == snapshot.ClientId &&
                _consentGeneration == _consent.GetSnapshot().Generation &&
                IsOpen(snapshot.State);
        }
    }

    private static bool IsOpen(string state) =>
        state.Equals("waiting", StringComparison.OrdinalIgnoreCase) ||
        state.Equals("active", StringComparison.OrdinalIgnoreCase) ||
        state.Equals("paused", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether current Consent indicates locally proven permissions.</summary>
    public bool ArePermissionsConfirmed(string sessionId)
    {
        // Requires this object to own the grant for the current open session and all five media
        // and reporting flags to still be on; switching off any one of them makes this false.
        lock (_gate)
        {
            var snapshot = _sessions.Current;
            var consent = _consent.Current;
            return snapshot is not null && snapshot.SessionId == sessionId &&
                IsOpen(snapshot.State) &&
                _permissionSessionId == sessionId &&
                _permissionClientId == snapshot.ClientId &&
                consent.CameraAnalysis && consent.MicAnalysis && consent.BehaviorReporting &&
                consent.CameraStream && consent.MicStream;
        }
    }

    /// <summary>
    /// Always drops the confirmation, but changes consent only when this object holds a grant. The
    /// loop retries with a fresh snapshot until TryUpdate accepts the generation, so a concurrent
    /// consent write only causes another attempt. SensorRawUpload and other settings are kept.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _sessionId = null; _clientId = null;
            if (_permissionSessionId is null) return;
            _permissionSessionId = null; _permissionClientId = null;
            ConsentGenerationSnapshot current;
            Consent next;
            do
            {
                current = _consent.GetSnapshot();
                next = current.Consent with
                {
                    CameraAnalysis = false,
                    MicAnalysis = false,
                    BehaviorReporting = false,
                    CameraStream = false,
                    MicStream = false
                };
            } while (!_consent.TryUpdate(next, current.Generation));
        }
    }

    /// <summary>CAS-safe rollback for the exact generation stamped by Confirm.</summary>
    public void ClearIfOwned(CheckinConsentConfirmation confirmation,
        bool preserveOpenSession = false)
    {
        lock (_gate) {
            var evidence = confirmation.ProctoringPermissions;
            // Clears only when every recorded owner value matches this confirmation, so rolling
            // back an older confirmation leaves a newer grant alone. With preserveOpenSession, a
            // still open and confirmed session for the same ids is kept.
            if (evidence is not null &&
                _permissionSessionId == confirmation.SessionId &&
                _permissionClientId == confirmation.ClientId &&
                _permissionSessionGeneration == confirmation.SessionGeneration &&
                _permissionRequestGeneration == evidence.ConsentGeneration &&
                !(preserveOpenSession &&
                  _sessions.Current is { } owner &&
                  owner.SessionId == confirmation.SessionId &&
                  owner.ClientId == confirmation.ClientId &&
                  IsOpen(owner.State) && IsConfirmed(confirmation.SessionId)))
                Clear();
        }
    }

    private void OnConsentChanged(object? sender, ConsentChangedEventArgs e)
    {
        var previous = e.Previous;
        var current = e.Current;
        // Any of the six flags going from on to off counts as a revocation; turning flags on or
        // changing other settings does not.
        var revocation =
            (previous.CameraAnalysis && !current.CameraAnalysis)
            || (previous.MicAnalysis && !current.MicAnalysis)
            || (previous.BehaviorReporting && !current.BehaviorReporting)
            || (previous.CameraStream && !current.CameraStream)
            || (previous.MicStream && !current.MicStream)
            || (previous.SensorRawUpload && !current.SensorRawUpload);

        lock (_gate)
        {
            if (revocation)
            {
                // Withdraws the confirmation but keeps the grant owner, so OnSessionChanged or
                // ClearIfOwned can still reset the granted flags later.
                _sessionId = null;
                _clientId = null;
                return;
            }
            // A selective save updates only other settings; existing media
            // evidence remains valid.  Refresh the stamped revision for the
            // still-active session to avoid a self-inflicted mismatch.
            _consentGeneration = _consent.GetSnapshot().Generation;
        }
    }

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        lock (_gate)
        {
            var current = _sessions.Current;
            // Revokes the grant as soon as the session closes or a different session or client
            // becomes current.
            if (_permissionSessionId is not null && (current is null ||
                !IsOpen(current.State) || current.SessionId != _permissionSessionId ||
                current.ClientId != _permissionClientId))
                Clear();
            // Keep rejecting stale evidence across rapid consecutive sessions,
            // even if an intermediate observation does not finish reconciling.
            // Checked under the gate, so a confirmation recorded meanwhile is not cleared.
            if (_sessionId is { } sessionId && !IsConfirmed(sessionId)) Clear();
        }
    }

    /// <summary>
    /// Only unsubscribes; any grant already written into consent stays in place.
    /// </summary>
    public void Dispose()
    {
        _consent.Changed -= OnConsentChanged;
        _sessions.Changed -= OnSessionChanged;
    }
}
