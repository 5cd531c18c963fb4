namespace AlvaTo.Service.Policy;

/// <summary>
/// Describes one <see cref="PolicyEngine.Changed"/> notification. RuleId names what changed:
/// "mode", "programs", "domains", a rule id and so on. Only mode changes carry meaningful
/// OldMode/NewMode; other changes leave both at their defaults unless the engine passes the
/// current mode.
/// </summary>
public sealed class PolicyChangedEventArgs : EventArgs
{
    public PolicyChangedEventArgs(
        PolicyChangeKind kind,
        string ruleId,
        PolicyMode oldMode = default,
        PolicyMode newMode = default,
        string reason = "",
        string? proctoringSessionIdentity = null)
    {
        Kind = kind;
        RuleId = ruleId ?? string.Empty;
        OldMode = oldMode;
        NewMode = newMode;
        Reason = reason ?? string.Empty;
        ProctoringSessionIdentity = proctoringSessionIdentity;
    }

    /// <summary>Whether an entry was added or replaced, removed, or the whole set replaced.</summary>
    public PolicyChangeKind Kind { get; }

    /// <summary>The changed item, such as "mode", "proctoring.processes" or "program:{id}".</summary>
    public string RuleId { get; }

    public PolicyMode OldMode { get; }

    public PolicyMode NewMode { get; }

    /// <summary>Never null; empty when the change gave no reason.</summary>
    public string Reason { get; }

    /// <summary>The proctoring session the mode change was made for, when there is one.</summary>
    public string? ProctoringSessionIdentity { get; }
}
