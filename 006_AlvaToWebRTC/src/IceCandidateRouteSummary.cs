namespace AlvaTo.WebRTC;

/// <summary>
/// Route diagnostics for one ICE negotiation.
/// </summary>
public sealed class IceCandidateRouteSummary
{
    private bool _reportedMissingHostCandidate;

    public int HostCandidateCount { get; private set; }
    public int ServerReflexiveCandidateCount { get; private set; }
    public int PeerReflexiveCandidateCount { get; private set; }
    public int RelayCandidateCount { get; private set; }

    /// <summary>
    /// Accounts for the candidate and reports once, at the gathering-complete marker,
    /// when no host candidate has appeared.
    /// </summary>
    public bool Observe(IceCandidate candidate)
    {
        // Diagnostic and Unknown kinds fall through uncounted, so the four counts cover only real
        // route candidates.
        switch (candidate.Kind)
        {
            case IceCandidateKind.Host:
                HostCandidateCount++;
                break;
            case IceCandidateKind.ServerReflexive:
                ServerReflexiveCandidateCount++;
                break;
            case IceCandidateKind.PeerReflexive:
                PeerReflexiveCandidateCount++;
                break;
            case IceCandidateKind.Relay:
                RelayCandidateCount++;
                break;
        }

        // Reports only at the gathering-complete marker, only while no host candidate has been
        // counted, and only once per summary.
        if (!candidate.IsGatheringCompleteDiagnostic ||
            HostCandidateCount > 0 ||
            _reportedMissingHostCandidate)
        {
            return false;
        }

        // Latched so later markers for the same negotiation return false even if no host candidate
        // ever arrives.
        _reportedMissingHostCandidate = true;
        return true;
    }
}
