namespace AlvaTo.Service.Backend;

/// <summary>
/// Hands analysed camera frames to the native reporters through <see cref="Observed"/>. The
/// frames are analysed outside the service, over the <c>alvato.analysis.v1</c> pipe.
/// </summary>
public sealed class ProctoringVisionExchange
{
    /// <summary>Raised once for every analysed frame.</summary>
    public event EventHandler<ProctoringVisionObservation>? Observed;

    /// <summary>The exchange counts as active while a reporter listens for observations.</summary>
    public ProctoringVisionExchangeDiagnostics GetDiagnostics() => new(Active: Observed is not null);
}
