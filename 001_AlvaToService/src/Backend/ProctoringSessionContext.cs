/*
 * Holds the current proctoring session snapshot behind a lock, together with a generation counter.
 * Update merges incoming values into the previous snapshot, and Clear drops it. Each of them bumps
 * the generation and raises Changed only on a real change, and the event is raised after the lock
 * is released. GetSnapshot returns snapshot and generation as one consistent pair.
 */
namespace AlvaTo.Service.Backend;

public sealed class ProctoringSessionContext
{
    private readonly object _gate = new();
    private ProctoringSessionSnapshot? _current;
    private long _generation;

    public event EventHandler? Changed;

    public ProctoringSessionSnapshot? Current
    {
        get { lock (_gate) return _current; }
    }

    public (ProctoringSessionSnapshot? Session, long Generation) GetSnapshot()
    {
        lock (_gate) return (_current, _generation);
    }

    public void Update(
        string? sessionId,
        string? clientId,
        string? groupId,
        string? studentId,
        string? teacherId,
        string? state,
        string? reason,
        DateTimeOffset updatedAt)
    {
        var normalizedSessionId = Normalize(sessionId);
        var changed = false;
        lock (_gate)
        {
            var previous = _current;
            // An update with no session id and no stored snapshot has nothing to merge with and is
            // ignored.
            if (normalizedSessionId is null && previous is null) return;
            // A missing session id means the same session. Ids that differ only in case also count
            // as the same session, so the other fields are kept, but the stored id takes the new
            // casing and the ordinal check below still reports a change.
            var sameSession = previous is not null && (
                normalizedSessionId is null ||
                string.Equals(previous.SessionId, normalizedSessionId,
                    StringComparison.OrdinalIgnoreCase));
            // Within one session, blank inputs keep the earlier values. A new session starts with
            // null ids and state "unknown". Reason is never carried over.
            var next = new ProctoringSessionSnapshot(
                normalizedSessionId ?? previous!.SessionId,
                Normalize(clientId) ?? (sameSession ? previous!.ClientId : null),
                Normalize(groupId) ?? (sameSession ? previous!.GroupId : null),
                Normalize(studentId) ?? (sameSession ? previous!.StudentId : null),
                Normalize(teacherId) ?? (sameSession ? previous!.TeacherId : null),
                Normalize(state) ?? (sameSession ? previous!.State : "unknown"),
                Normalize(reason) ?? string.Empty,
                updatedAt);
            // A change in reason or time alone replaces the snapshot without bumping the
            // generation or raising Changed.
            if (previous is null ||
                previous.SessionId != next.SessionId ||
                previous.ClientId != next.ClientId ||
                previous.StudentId != next.StudentId ||
                previous.GroupId != next.GroupId ||
                previous.TeacherId != next.TeacherId ||
                !string.Equals(previous.State, next.State, StringComparison.OrdinalIgnoreCase))
            {
                // checked makes an overflowing counter throw instead of wrapping.
                _generation = checked(_generation + 1);
                changed = true;
            }
            _current = next;
        }
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Clear always bumps the generation and raises Changed, even when no session was
            // stored.
            _generation = checked(_generation + 1);
            _current = null;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static string? Normalize(string? value)
    {
        var text = value?.Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }
}

public sealed record ProctoringSessionSnapshot(
    string SessionId,
    string? ClientId,
    string? GroupId,
    string? StudentId,
    string? TeacherId,
    string? State,
    string? Reason,
    DateTimeOffset UpdatedAt = default);
