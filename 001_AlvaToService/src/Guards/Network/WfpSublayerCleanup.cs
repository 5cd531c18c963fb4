/*
 * Deletes every filter the session reports as owned in one transaction, then checks in a second
 * transaction that none remain. Each transaction commits only if its action returns; otherwise it
 * is aborted, and any non-success status becomes an InvalidOperationException.
 */
namespace AlvaTo.Service.Guards.Network;

internal static class WfpSublayerCleanup {
    private const uint FwpSuccess = 0u;
    private const uint FwpFilterNotFound = 0x80320003u;

    internal static int ReleaseAndVerify(IWfpSublayerSession session) {
        var released = InTransaction(session, () => {
            var filters = session.QueryOwnedFilterIds();
            foreach (var id in filters) {
                var result = session.DeleteFilter(id);
                // A filter that is already gone counts as deleted; any other failure throws and
                // aborts the whole deletion.
                if (result != FwpFilterNotFound) Check(result, "delete");
            }
            // The count includes ids that were already gone, e.g. three queried with one not found
            // still returns 3.
            return filters.Count;
        });
        // Runs after the first commit, so it sees the state with the deletions applied.
        InTransaction(session, () => {
            if (session.QueryOwnedFilterIds().Count != 0) {
                throw new InvalidOperationException("WFP release left filters in the application sublayer.");
            }
            return 0;
        });
        return released;
    }

    private static int InTransaction(IWfpSublayerSession session, Func<int> action) {
        Check(session.BeginTransaction(), "begin transaction");
        var committed = false;
        try {
            var value = action();
            Check(session.CommitTransaction(), "commit transaction");
            committed = true;
            return value;
        } finally { if (!committed) Check(session.AbortTransaction(), "abort transaction");
        }
    }

    internal static void Check(uint result, string operation) {
        if (result != FwpSuccess)
            throw new InvalidOperationException($"WFP {operation} failed (0x{result:X8}).");
    }
}
