using System.Collections.Generic;
using AlvaTo.Common.Text;

namespace AlvaTo.Service.Backend;

internal static class MediaServerKnownLocalTargetIdsPolicy
{
    /// <summary>
    /// This is the ordinal set of ids that identify this machine. It is empty when there is no
    /// session and the peer id does not normalize to a value.
    /// </summary>
    public static IReadOnlySet<string> Resolve(ProctoringSessionSnapshot? session, string? activePeerId)
    {
        var targets = new HashSet<string>(StringComparer.Ordinal);
        AddNormalized(targets, session?.ClientId);
        AddNormalized(targets, session?.StudentId);
        AddNormalized(targets, activePeerId);
        return targets;
    }

    private static void AddNormalized(ISet<string> targets, string? raw)
    {
        var normalized = TargetClientIdNormalizer.Normalize(raw);
        // Ids that normalize to null are skipped, and duplicates collapse in the set.
        if (normalized is not null) targets.Add(normalized);
    }
}
