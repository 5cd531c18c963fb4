/*
 * Holds one snapshot of counters for offers, frame issues and completions in the proctoring vision
 * exchange. Every counter defaults to zero, so an inactive snapshot needs only the Active flag.
 */
namespace AlvaTo.Service.Backend;

public sealed record ProctoringVisionExchangeDiagnostics(
    bool Active,
    long Offers = 0,
    long OffersAccepted = 0,
    long OffersInactive = 0,
    long OffersInvalid = 0,
    long OffersScopeRejected = 0,
    long OffersOutOfOrder = 0,
    long IssueAttempts = 0,
    long FramesIssued = 0,
    long IssuesInactive = 0,
    long IssuesEmpty = 0,
    long IssuesScopeRejected = 0,
    long IssuesAlreadyIssued = 0,
    long IssuesStale = 0,
    long CompletionAttempts = 0,
    long CompletionsUnmatched = 0,
    long CompletionsInactiveOrScopeRejected = 0,
    long CompletionsValid = 0,
    long CompletionsInvalid = 0,
    long CompletionsStale = 0)
{
    /// <summary>
    /// Sums the five issue-rejection counters; IssueAttempts and FramesIssued are not part of it.
    /// </summary>
    public long IssuesUnavailable => IssuesInactive + IssuesEmpty +
        IssuesScopeRejected + IssuesAlreadyIssued + IssuesStale;
}
