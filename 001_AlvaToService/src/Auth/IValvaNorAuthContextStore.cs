using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlvaTo.BehaviorAnalysis.Upload;
using Sentry;

namespace AlvaTo.Service.Auth;

public interface IValvaNorAuthContextStore
{
    Task SetAsync(ValvaNorAuthContext context, CancellationToken cancellationToken);
    /// <summary>
    /// A null result means no context is stored. The IPC status handler reports that as configured
    /// = false.
    /// </summary>
    Task<ValvaNorAuthContext?> GetAsync(CancellationToken cancellationToken);
    Task ClearAsync(CancellationToken cancellationToken);
}

internal interface IValvaNorAuthSnapshotSource
{
    Task<ValvaNorAuthSnapshotLease> AcquireAsync(CancellationToken cancellationToken);
}

public interface ITokenStore
{
    Task SetAsync(string? token, CancellationToken ct);
    Task<string?> GetAsync(CancellationToken ct);
    Task ClearAsync(CancellationToken ct);
}
