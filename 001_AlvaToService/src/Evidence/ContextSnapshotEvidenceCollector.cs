using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlvaTo.BehaviorAnalysis.Dsl;
using AlvaTo.Service.Policy;
using Serilog;

namespace AlvaTo.Service.Evidence;

/// <summary>
/// Attaches the context a matched rule asks for (its <see cref="ContextSnapshotSpec"/>) as one
/// <c>contextSnapshot:{json}</c> entry in the match's alternative explanations, the form
/// BehaviorEventMatchAdapter reads back. The service can itself list the running processes, so a
/// rule with IncludeProcessTree gets <c>processTree: [{ name }]</c>. Gaze history and the
/// student's foreground window are not held by the service and are left out rather than guessed.
/// </summary>
public sealed class ContextSnapshotEvidenceCollector : IEvidenceCollector
{
    private const string ContextSnapshotPrefix = "contextSnapshot:";

    private readonly ILogger _logger;
    private readonly PolicyEngine _policy;

    /// <summary>Creates the collector; rules are looked up in the policy engine by id.</summary>
    public ContextSnapshotEvidenceCollector(ILogger logger, PolicyEngine policy)
    {
        _logger = logger?.ForContext<ContextSnapshotEvidenceCollector>() ?? throw new ArgumentNullException(nameof(logger));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    /// <inheritdoc />
    public Task<BehaviorEventMatch> EnrichAsync(BehaviorEventMatch match, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(match);
        ct.ThrowIfCancellationRequested();
        // A rule that is gone, or that asks for no process tree, leaves the match as it is.
        if (!_policy.Snapshot.TryGetValue(match.RuleId, out var rule)
            || rule.Response.Explanation?.ContextSnapshot is not { IncludeProcessTree: true })
        {
            return Task.FromResult(match);
        }

        var processTree = RunningProcessNames().Select(name => new { name }).ToArray();
        var entry = ContextSnapshotPrefix + JsonSerializer.Serialize(new { processTree });
        _logger.Debug("Context snapshot for rule {RuleId}: {ProcessCount} processes", match.RuleId, processTree.Length);
        return Task.FromResult(match with
        {
            Evidence = match.Evidence with
            {
                AlternativeExplanations = [.. match.Evidence.AlternativeExplanations, entry],
            },
        });
    }

    /// <summary>
    /// One name per running process, duplicates included, in the order the system lists them.
    /// </summary>
    private static List<string> RunningProcessNames()
    {
        var names = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                names.Add(process.ProcessName);
            }
        }
        return names;
    }
}
