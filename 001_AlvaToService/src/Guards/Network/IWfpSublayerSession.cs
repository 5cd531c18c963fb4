using System.Collections.Generic;

namespace AlvaTo.Service.Guards.Network;

internal interface IWfpSublayerSession
{
    /// <summary>
    /// Each call returns a uint status code. Deletes belong between a begin and either a commit or
    /// an abort.
    /// </summary>
    uint BeginTransaction();
    IReadOnlyList<ulong> QueryOwnedFilterIds();
    uint DeleteFilter(ulong id);
    uint CommitTransaction();
    uint AbortTransaction();
}
