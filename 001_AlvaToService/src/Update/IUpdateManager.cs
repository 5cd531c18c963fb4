using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlvaTo.BehaviorAnalysis;
using AlvaTo.BehaviorAnalysis.Dsl;
using AlvaTo.BehaviorAnalysis.Http;
using AlvaTo.BehaviorAnalysis.Pipelines;
using AlvaTo.BehaviorAnalysis.Upload;
using AlvaTo.Common.Diagnostics;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Evidence;
using AlvaTo.Service.Ipc;
using AlvaTo.Service.Ipc.Handlers;
using AlvaTo.Service.Lockdown;
using AlvaTo.Service.Policy;
using AlvaTo.Service.ScreenShare;
using AlvaTo.Service.Storage;
using AlvaTo.Service.Update;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Polly;
using SocketIOClient;
using Velopack;
using Velopack.Sources;

namespace AlvaTo.Service.Update;

public interface IUpdateManager
{
    Task<bool> CheckForUpdateAsync(CancellationToken ct);
    Task<bool> DownloadUpdateAsync(CancellationToken ct);
    Task ApplyUpdateAndRestartAsync(CancellationToken ct);
    bool UpdateAvailable { get; }
}

public interface IUpdateServiceGate
{
    /// <summary>
    /// These two calls are a pair. RestoreFailurePolicy is the way back from what PrepareForUpdate
    /// changes.
    /// </summary>
    void PrepareForUpdate();
    void RestoreFailurePolicy();
}
