using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace AlvaTo.Service.Guards.Network;

public interface IWfpEngine : IDisposable
{
    Task StartAsync(CancellationToken ct);
    Task StopAsync();
    /// <summary>
    /// A null id means no filter was added. Only a returned id can later be passed to
    /// RemoveFilterAsync.
    /// </summary>
    Task<long?> AddDropFilterAsync(IPAddress destination, int destinationPort, CancellationToken ct);
    Task RemoveFilterAsync(long filterId, CancellationToken ct);
    bool IsStarted { get; }
    int UnregisterCount { get; }
}

public enum WfpProtocol
{
    /// <summary>
    /// These are IP protocol numbers: 6 is TCP and 17 is UDP, while 0 here stands for any protocol.
    /// </summary>
    Any = 0,
    Tcp = 6,
    Udp = 17,
}

public enum WfpAction
{
    Block = 0,
    Permit = 1,
}
