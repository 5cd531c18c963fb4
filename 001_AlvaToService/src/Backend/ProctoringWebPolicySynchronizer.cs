/*
 * Keeps a per-session web policy built from settings URL lists, realtime blocked domains, session
 * programs and server blocklist entries, and republishes a projection whenever any of these
 * changes. Each mutator bumps _revision under _gate and queues the single publish loop, which
 * snapshots the inputs, builds the projection, re-checks the authentication stamp and passes the
 * update to the injected apply delegate. RefreshAsync runs one fetch loop that keeps entries only
 * when the stamp was unchanged across the fetch and no newer request or session generation
 * arrived. A session change that alters identity or eligibility wipes every stored input, and
 * nothing is published until both entries and programs are present.
 */
using System.Text.Json;
using AlvaTo.Service.Backend.Models;
using Serilog;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Keeps the latest authenticated blocklist and session allowance generation-safe.
/// Dispatch-thread callers enqueue; publication and a fresh authentication proof run off-thread.
/// </summary>
public sealed class ProctoringWebPolicySynchronizer : IAsyncDisposable
{
    /// <summary>
    /// Guards every mutable field below; the loops hold it only to snapshot or commit state and
    /// release it before awaiting network or apply calls.
    /// </summary>
    private readonly object _gate = new();
    private readonly ProctoringWebBlocklistClient _client;
    private readonly ProctoringSessionContext _sessions;
    private readonly Func<ProctoringWebPolicyUpdate, CancellationToken, Task> _apply;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The running loop tasks; callers awaiting them wait for the whole loop, including passes
    /// queued after they joined.
    /// </summary>
    private Task _publication = Task.CompletedTask;
    private Task _refresh = Task.CompletedTask;
    /// <summary>
    /// The _publishing and _refreshing flags are true while a loop task is alive, and each Pending
    /// flag asks that loop for one more pass, so inputs arriving mid-pass coalesce into a single
    /// extra iteration.
    /// </summary>
    private bool _publishing, _publishPending, _refreshing, _refreshPending, _disposed;
    /// <summary>
    /// Bumped by each RefreshAsync and session change; a fetch result is stored only if the version
    /// it captured is still the latest.
    /// </summary>
    private long _requestVersion;
    private bool _blockAiSites = true;
    private string[] _blocked = Array.Empty<string>(), _extra = Array.Empty<string>(), _allowed = Array.Empty<string>(), _realtimeBlocked = Array.Empty<string>();
    private IReadOnlyList<ProctoringBlocklistEntry>? _entries;
    private string? _authenticationStamp;
    private IReadOnlyList<ProctoringSessionProgram>? _programs;
    /// <summary>
    /// Incremented on every input change and on disposal; updates carry it so that a stale update
    /// fails IsCurrentLocked.
    /// </summary>
    private long _revision;
    private ProctoringSessionSnapshot? _identity;

    public ProctoringWebPolicySynchronizer(ProctoringWebBlocklistClient client, ProctoringSessionContext sessions,
        Func<ProctoringWebPolicyUpdate, CancellationToken, Task> apply, ILogger logger)
    {
        _client = client; _sessions = sessions; _apply = apply; _logger = logger.ForContext<ProctoringWebPolicySynchronizer>();
        _identity = sessions.Current;
        sessions.Changed += OnSessionChanged;
    }

    public void UpdatePrograms(ProctoringSessionSnapshot session, IReadOnlyList<ProctoringSessionProgram> programs)
    {
        lock (_gate)
        {
            // Programs for a session whose ids differ from the current one, or whose state is not
            // eligible, are dropped without publishing.
            if (_disposed || !SameIdentity(session, _sessions.Current) || !IsEligible(_sessions.Current)) return;
            _programs = programs.ToArray(); _revision++; QueuePublicationLocked();
        }
    }

    public void UpdateSettings(JsonElement settings)
    {
        if (settings.ValueKind != JsonValueKind.Object) return;
        lock (_gate)
        {
            if (_disposed) return;
            // If "blockAiSites" exists but is not a boolean, "autoBlockAI" is not consulted and
            // the flag keeps its previous value.
            if ((settings.TryGetProperty("blockAiSites", out var block) || settings.TryGetProperty("autoBlockAI", out block))
                && block.ValueKind is JsonValueKind.True or JsonValueKind.False) _blockAiSites = block.GetBoolean();
            // Each list is replaced only when its property is an array; a missing or non-array
            // property keeps the old list, while an empty array clears it.
            _blocked = ReadUrls(settings, "blockedUrls", _blocked);
            _extra = ReadUrls(settings, "blockedUrlsExtra", _extra);
            _allowed = ReadUrls(settings, "allowedUrls", _allowed);
            _revision++; QueuePublicationLocked();
        }
    }

    /// <summary>
    /// Replaces the realtime blocked domains, which are published together with the configured blocked URLs.
    /// </summary>
    public void UpdateRealtimeBlockedUrls(IReadOnlyList<string> urls)
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Replaces the whole list, dropping blank entries.
            _realtimeBlocked = urls.Where(url => !string.IsNullOrWhiteSpace(url)).ToArray();
            _revision++; QueuePublicationLocked();
        }
    }

    /// <summary>
    /// Starts one background refresh loop and surfaces its completion to the caller. Repeated callers
    /// await the same running loop, which picks up pending requests.
    /// </summary>
    public Task RefreshAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (_disposed || !IsEligible(_sessions.Current)) return Task.CompletedTask;
            // Raising the version invalidates a fetch already in flight, and the pending flag
            // makes the loop run another pass.
            _requestVersion++; _refreshPending = true;
            if (!_refreshing)
            {
                _refreshing = true;
                _refresh = Task.Run(RefreshLoopAsync, CancellationToken.None);
            }
            // WaitAsync lets this caller stop waiting on ct without cancelling the shared loop,
            // which is started without a caller token.
            return _refresh.WaitAsync(ct);
        }
    }

    private async Task RefreshLoopAsync()
    {
        while (true)
        {
            (ProctoringSessionSnapshot? Session, long Generation) snapshot; long requestVersion;
            lock (_gate)
            {
                snapshot = _sessions.GetSnapshot();
                // Both flags are cleared under the lock on exit so the next RefreshAsync starts a
                // new loop rather than relying on a finished one.
                if (_disposed || !_refreshPending || !IsEligible(snapshot.Session)) { _refreshing = false; _refreshPending = false; break; }
                _refreshPending = false; requestVersion = _requestVersion;
            }
            IReadOnlyList<ProctoringBlocklistEntry>? entries = null;
            string? authenticationStamp = null;
            try
            {
                // Reading the stamp before and after the fetch detects an authentication change
                // during it; on a mismatch the entries are discarded.
                authenticationStamp = await _client.GetAuthenticationStampAsync(_lifetime.Token).ConfigureAwait(false);
                entries = await _client.FetchAsync(snapshot.Session.SessionId, _lifetime.Token).ConfigureAwait(false);
                var afterFetch = await _client.GetAuthenticationStampAsync(_lifetime.Token).ConfigureAwait(false);
                if (!string.Equals(authenticationStamp, afterFetch, StringComparison.Ordinal)) entries = null;
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
            catch (Exception ex) { _logger.Warning("Proctoring web blocklist unavailable ({FailureType})", ex.GetType().Name); }

            var publish = Task.CompletedTask;
            lock (_gate)
            {
                // A result is committed only if no newer refresh request or session change
                // happened and the session generation is unchanged; otherwise it is dropped.
                if (!_disposed && requestVersion == _requestVersion && snapshot.Generation == _sessions.GetSnapshot().Generation)
                {
                    // A failed or discarded fetch keeps the previous entries, yet still bumps the
                    // revision and queues a publication.
                    if (entries != null && authenticationStamp != null)
                    {
                        _entries = entries;
                        _authenticationStamp = authenticationStamp;
                    }
                    _revision++;
                    publish = QueuePublicationLocked();
                }
            }
            // Awaited outside the lock, so the next fetch pass starts only after this publication
            // loop has finished.
            await publish.ConfigureAwait(false);
            entries = null;
            authenticationStamp = null;
        }
    }

    /// <summary>Publishes the currently stored entries/settings, coalescing many inputs to one ordered publication.</summary>
    public Task ApplyCurrentAsync(CancellationToken ct = default)
    {
        // The returned task completes when the publish loop exits, which may be without applying
        // anything if entries or programs are still missing.
        lock (_gate) return QueuePublicationLocked().WaitAsync(ct);
    }

    private Task QueuePublicationLocked()
    {
        if (_disposed) return Task.CompletedTask;
        _publishPending = true;
        if (!_publishing) { _publishing = true; _publication = Task.Run(PublishLoopAsync); }
        // Returns the loop already running when there is one, so concurrent callers share a single
        // task.
        return _publication;
    }

    private async Task PublishLoopAsync()
    {
        while (true)
        {
            ProctoringWebPolicyUpdate? update;
            lock (_gate)
            {
                var snapshot = _sessions.GetSnapshot();
                // Missing entries or programs end the loop, so settings alone never produce a
                // publication.
                if (_disposed || !_publishPending || !IsEligible(snapshot.Session) || _entries == null || _programs == null)
                { _publishing = false; _publishPending = false; break; }
                _publishPending = false;
                // The projection is built under the lock from one consistent snapshot; blocked
                // lists are joined as configured, then extra, then realtime.
                update = new ProctoringWebPolicyUpdate(snapshot.Session, snapshot.Generation, _revision,
                    ProctoringWebPolicyProjector.Project(_blockAiSites, _entries, _programs,
                        _blocked.Concat(_extra).Concat(_realtimeBlocked).ToArray(), _allowed));
            }
            // If the revision moved on while the stamp was checked, apply is skipped; the change
            // that moved it has set pending, so the loop builds a fresh update.
            try { if (await IsCurrentAuthenticationAsync(update, _lifetime.Token).ConfigureAwait(false)) await _apply(update, _lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
            catch (Exception ex) { _logger.Warning("Proctoring web policy apply unavailable ({FailureType})", ex.GetType().Name); }
        }
    }

    /// <summary>
    /// Confirms that the update is still current and that the authentication stamp did not change
    /// while it was being checked.
    /// </summary>
    public async Task<bool> IsCurrentAuthenticationAsync(ProctoringWebPolicyUpdate update, CancellationToken ct = default)
    {
        string? before;
        lock (_gate)
        {
            if (!IsCurrentLocked(update)) return false;
            before = _authenticationStamp;
        }
        // A null stored stamp means no authenticated entries have been kept for this session, so
        // nothing counts as current.
        if (before == null) return false;
        // Queried outside the lock; the second check confirms that no session change, revision
        // bump or stored-stamp replacement happened meanwhile.
        var after = await _client.GetAuthenticationStampAsync(ct).ConfigureAwait(false);
        lock (_gate)
            return IsCurrentLocked(update) && string.Equals(before, _authenticationStamp, StringComparison.Ordinal)
                && string.Equals(before, after, StringComparison.Ordinal);
    }

    /// <summary>
    /// Example: an update built at revision 5 fails once UpdateSettings bumps the revision to 6,
    /// and the pass for revision 6 supersedes it.
    /// </summary>
    private bool IsCurrentLocked(ProctoringWebPolicyUpdate update) =>
        !_disposed && IsEligible(_sessions.Current) && update.Generation == _sessions.GetSnapshot().Generation && update.Revision == _revision;

    /// <summary>Applies the update only if its generation and revision are still current.</summary>
    public bool TryApplyCurrent(ProctoringWebPolicyUpdate update, Action<ProctoringSessionSnapshot, ProctoringWebBlockProjection> apply)
    {
        // The callback runs while _gate is held, so no input can change between the check and the
        // apply, and other callers wait until it returns.
        lock (_gate) { if (!IsCurrentLocked(update)) return false; apply(update.Session, update.Projection); return true; }
    }

    public async ValueTask DisposeAsync()
    {
        Task publication, refresh;
        lock (_gate)
        {
            if (_disposed) return;
            // Bumping the revision makes any update still in flight fail IsCurrentLocked.
            _disposed = true; _revision++;
            publication = _publication; refresh = _refresh;
        }
        _sessions.Changed -= OnSessionChanged;
        // Cancelling first lets pending stamp, fetch and apply calls end before both loops are
        // awaited.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        await Task.WhenAll(publication, refresh).ConfigureAwait(false);
        _lifetime.Dispose();
    }

    private void OnSessionChanged(object? sender, EventArgs args)
    {
        lock (_gate)
        {
            var current = _sessions.Current;
            // Identity counts as unchanged only if a previous snapshot exists, all five ids match
            // and the new session is eligible.
            var sameIdentity = _identity != null && SameIdentity(_identity, current) && IsEligible(current);
            if (!sameIdentity) { _entries = null; _authenticationStamp = null; _programs = null; _blocked = Array.Empty<string>(); _extra = Array.Empty<string>(); _allowed = Array.Empty<string>(); _realtimeBlocked = Array.Empty<string>(); _blockAiSites = true; }
            // Both counters move even when identity is unchanged, so in-flight fetches and updates
            // from before the change are rejected.
            _identity = current; _revision++; _requestVersion++;
            if (sameIdentity)
            {
                // Only marks a running refresh loop for another pass; no new fetch is started from
                // here.
                if (_refreshing) _refreshPending = true;
                QueuePublicationLocked();
            }
        }
    }

    /// <summary>
    /// Only "active", "waiting" and "paused", compared without case, are eligible; a null session
    /// is not.
    /// </summary>
    private static bool IsEligible(ProctoringSessionSnapshot? session) => session != null && (
        session.State.Equals("active", StringComparison.OrdinalIgnoreCase) ||
        session.State.Equals("waiting", StringComparison.OrdinalIgnoreCase) ||
        session.State.Equals("paused", StringComparison.OrdinalIgnoreCase));
    private static bool SameIdentity(ProctoringSessionSnapshot session, ProctoringSessionSnapshot? current) => current != null
        && session.SessionId == current.SessionId && session.ClientId == current.ClientId && session.StudentId == current.StudentId
        && session.GroupId == current.GroupId && session.TeacherId == current.TeacherId;

    private static string[] ReadUrls(JsonElement settings, string property, string[] previous)
    {
        // A missing or non-array property returns the previous list unchanged.
        if (!settings.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.Array) return previous;
        return value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!)
            .Where(item => !string.IsNullOrWhiteSpace(item)).ToArray();
    }
}
