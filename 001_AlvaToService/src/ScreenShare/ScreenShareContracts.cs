using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using AlvaTo.Common.Ipc;

namespace AlvaTo.Service.ScreenShare;

/// <summary>
/// This is Windows-only. Using it without a platform check triggers platform-compatibility analyzer
/// warnings.
/// </summary>
[SupportedOSPlatform("windows")]
public interface ISessionChangeNotifier
{
    event EventHandler<SessionChangeEventArgs>? SessionChange;
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}

public interface IWorkerControlChannel
{
    bool IsConnected { get; }
    Task RetireConnectionAsync(CancellationToken ct);
    Task SendAsync(RpcEnvelope envelope, CancellationToken ct);
    Task<RpcEnvelope> SendRequestAsync(RpcEnvelope envelope, TimeSpan timeout, CancellationToken ct);
}

public interface IWorkerProcessLauncher
{
    Task<Process> SpawnAsync(string workerExePath, string pipeName, CancellationToken ct);
}

internal enum ProctoringViewRequestTransition
{
    /// <summary>
    /// IgnoreDuplicate is the zero value, so a default transition changes nothing.
    /// </summary>
    IgnoreDuplicate = 0,
    UpdateRequestedIntent = 1,
    Reconfigure = 2,
}

public enum ScreenShareMode
{
    /// <summary>
    /// No share mode applies (nothing is being shared). It lies outside PolicyMode's numbers, so a
    /// cast from PolicyMode never yields it.
    /// </summary>
    None = -1,
    /// <summary>
    /// These numbers match PolicyMode, so keep the two enums aligned.
    /// </summary>
    Idle = 0,
    FocusTime = 1,
    Proctoring = 2,
}

internal enum ScreenSharePriorityQualityCommand
{
    None = 0,
    RequestPriorityBoost = 1,
    ReleasePriorityBoost = 2,
}

internal enum ScreenShareStreamQualityChangeAction
{
    /// <summary>
    /// Ignore and NoOp are separate values, so code can tell them apart. Neither one reconfigures.
    /// </summary>
    Ignore = 0,
    NoOp = 1,
    Reconfigure = 2,
}

public enum SessionChangeReason
{
    /// <summary>
    /// Stop is the zero value, so a default reason reads as a stop.
    /// </summary>
    Stop = 0,
    Resume = 1,
}
