namespace AlvaTo.Service.Backend;

/// <summary>
/// Both policies are carried so handlers can compare the old and new values. SessionId may be null.
/// </summary>
public sealed class ProctoringMediaPolicyChangedEventArgs : EventArgs
{
    public ProctoringMediaPolicyChangedEventArgs(
        ProctoringMediaControlPolicy previous,
        ProctoringMediaControlPolicy current,
        string? sessionId = null)
    {
        Previous = previous;
        Current = current;
        SessionId = sessionId;
    }

    public ProctoringMediaControlPolicy Previous { get; }

    public ProctoringMediaControlPolicy Current { get; }

    public string? SessionId { get; }
}
