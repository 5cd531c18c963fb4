/*
 * Keeps the policy engine's process block and allow lists in step with the program list of the
 * current proctoring session. The constructor subscribes to session changes and runs the handler
 * once, so the policy matches the session at start. RefreshAsync fetches rows over REST, then
 * checks again under a policy mode transition and under _gate before it stores them, applies the
 * policy and raises ProgramsChanged. Each refresh, identity change and Dispose bumps
 * _requestGeneration, so an in-flight refresh that started earlier drops its result. Notice
 * generations drop refresh requests for notices that are stale or already applied.
 */
using AlvaTo.Service.Backend.Models;
using AlvaTo.Service.Auth;
using AlvaTo.Service.Policy;
using Serilog;
using System.Collections.Immutable;

namespace AlvaTo.Service.Backend;

public sealed class ProctoringProgramPolicySynchronizer : IDisposable
{
    private readonly object _gate = new();
    private readonly PolicyEngine _policy;
    private readonly IRestApiClient _rest;
    private readonly ITokenStore _tokens;
    private readonly ProctoringSessionContext _sessions;
    /// <summary>
    /// Bumped by each refresh start, identity change and Dispose; a refresh may publish only if the
    /// value it got is still current.
    /// </summary>
    private long _requestGeneration;
    private ProctoringSessionSnapshot? _identity;
    private IReadOnlyList<ProctoringSessionProgram> _programs =
        Array.Empty<ProctoringSessionProgram>();
    private bool _enabled = true;
    /// <summary>
    /// Per identity, -1 means no notice yet; both values reset when the session identity changes.
    /// </summary>
    private long _lastAppliedNoticeGeneration = -1;
    private long _highestNoticeGeneration = -1;
    private bool _disposed;
    private EventHandler<ProctoringProgramsChangedEventArgs>? _programsChanged;

    public event EventHandler<ProctoringProgramsChangedEventArgs>? ProgramsChanged
    {
        add { _programsChanged += value; }
        remove { _programsChanged -= value; }
    }

    public ProctoringProgramPolicySynchronizer(
        IRestApiClient rest,
        ITokenStore tokens,
        ProctoringSessionContext sessions,
        PolicyEngine policy,
        ILogger logger)
    {
        _rest = rest;
        _tokens = tokens;
        _sessions = sessions;
        _policy = policy;
        _sessions.Changed += OnSessionChanged;
        OnSessionChanged(this, EventArgs.Empty);
    }

    public async Task RefreshAsync(
        long? noticeGeneration = null,
        CancellationToken ct = default)
    {
        long requestGeneration;
        (ProctoringSessionSnapshot? Session, long Generation) captured;
        lock (_gate)
        {
            // A notice refresh stops if it is not newer than the applied one or older than the
            // highest seen: with applied 3 and highest 5, notice 4 stops and notice 5 goes on. A
            // refresh without a notice is only stopped by disposal.
            if (_disposed ||
                noticeGeneration is { } requestedGeneration &&
                (requestedGeneration <= _lastAppliedNoticeGeneration ||
                requestedGeneration < _highestNoticeGeneration))
                return;
            captured = _sessions.GetSnapshot();
            requestGeneration = Interlocked.Increment(ref _requestGeneration);
            if (noticeGeneration.HasValue)
                _highestNoticeGeneration = noticeGeneration.Value;
        }

        var session = captured.Session;
        // Both a missing session and a blank token end the refresh quietly, with the current
        // policy left in place.
        var token = await _tokens.GetAsync(ct).ConfigureAwait(false);
        if (session is null || string.IsNullOrWhiteSpace(token))
            return;

        var rows = await _rest.GetProctoringProgramsAsync(
            session.SessionId, ct).ConfigureAwait(false);
        if (rows is null)
            return;

        // The transition is held until the method returns, so the checks and the apply below
        // happen inside one mode transition.
        using var transition = await _policy
            .AcquireModeTransitionAsync(ct)
            .ConfigureAwait(false);
        // Rows fetched under a token that has since changed are thrown away.
        var currentToken = await _tokens.GetAsync(ct).ConfigureAwait(false);
        if (
            requestGeneration != Volatile.Read(ref _requestGeneration) ||
            !SameIdentity(session, _sessions.Current) ||
            !string.Equals(token, currentToken, StringComparison.Ordinal) ||
            _policy.IsEmergencyRecovery
        )
            return;

        // Done again under _gate because OnSessionChanged and Dispose bump the generation under
        // the same lock, which closes the gap after the checks above.
        lock (_gate)
        {
            if (
                _disposed ||
                requestGeneration != Volatile.Read(ref _requestGeneration) ||
                !SameIdentity(session, _sessions.Current)
            )
                return;
            _programs = rows.ToImmutableArray();
            ApplyCurrentPolicy();
            if (noticeGeneration.HasValue)
                _lastAppliedNoticeGeneration = noticeGeneration.Value;
            _programsChanged?.Invoke(
                this,
                new ProctoringProgramsChangedEventArgs(session, _programs));
        }
    }

    /// <summary>
    /// Rows with a blank Windows value go into neither list; callers hold _gate.
    /// </summary>
    private void ApplyCurrentPolicy()
    {
        _policy.SetProctoringProcessPolicy(
            _programs
                .Where(row => row.IsBlocked &&
                    !string.IsNullOrWhiteSpace(row.Windows))
                .Select(row => row.Windows!),
            _programs
                .Where(row => !row.IsBlocked &&
                    !string.IsNullOrWhiteSpace(row.Windows))
                .Select(row => row.Windows!),
            _enabled,
            "proctoring.programs");
    }

    public void SetAppBlockEnabled(bool enabled)
    {
        lock (_gate)
        {
            // Without a session the flag is not stored, and an identity change resets it to true.
            if (_disposed || _sessions.Current is null) return;
            _enabled = enabled;
            ApplyCurrentPolicy();
        }
    }

    /// <summary>
    /// Only a change in one of the five ids resets state, so state-only updates keep the fetched
    /// programs; a new identity starts with empty lists until a refresh, or clears the policy when
    /// there is no session.
    /// </summary>
    private void OnSessionChanged(object? sender, EventArgs args)
    {
        lock (_gate)
        {
            var session = _sessions.Current;
            if (SameIdentity(session, _identity))
                return;
            Interlocked.Increment(ref _requestGeneration);
            _identity = session;
            _programs = Array.Empty<ProctoringSessionProgram>();
            _enabled = true;
            _lastAppliedNoticeGeneration = -1;
            _highestNoticeGeneration = -1;
            if (session is null)
                _policy.ClearProctoringProcessPolicy();
            else
                ApplyCurrentPolicy();
        }
    }

    /// <summary>
    /// Ordinal compare of the five ids, where two nulls count as equal; State, Reason and UpdatedAt
    /// are ignored.
    /// </summary>
    private static bool SameIdentity(
        ProctoringSessionSnapshot? current,
        ProctoringSessionSnapshot? previous) =>
        current?.SessionId == previous?.SessionId &&
        current?.ClientId == previous?.ClientId &&
        current?.StudentId == previous?.StudentId &&
        current?.GroupId == previous?.GroupId &&
        current?.TeacherId == previous?.TeacherId;

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            Interlocked.Increment(ref _requestGeneration);
        }
        // The handler is removed outside the lock; a late call is harmless because the identity
        // check or the generation bump stops stale work.
        _sessions.Changed -= OnSessionChanged;
    }
}
