using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using AlvaTo.Common.Ipc;

namespace AlvaTo.Service.Ipc;

/// <summary>
/// Abstraction over the local IPC security policy: pipe-security
/// construction and client authorization.
/// </summary>
public interface ILocalIpcSecurityPolicy
{
    /// <summary>
    /// Construct the PipeSecurity for a new server pipe.
    /// </summary>
    PipeSecurity BuildServerSecurity();

    /// <summary>
    /// Authorize the client connected to the given server end.
    /// </summary>
    Task<bool> AuthorizeClientAsync(
        NamedPipeServerStream serverEnd,
        CancellationToken ct);
}
