using System.Threading;
using System.Threading.Tasks;
using AlvaTo.BehaviorAnalysis.Dsl;

namespace AlvaTo.Service.Evidence;

public interface IEvidenceCollector
{
    /// <summary>
    /// Callers should use the returned match, not the one passed in.
    /// </summary>
    Task<BehaviorEventMatch> EnrichAsync(BehaviorEventMatch match, CancellationToken ct);
}
