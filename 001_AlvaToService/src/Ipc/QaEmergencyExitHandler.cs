/*
 * Adds QA-only IPC methods that run an injected local release and then guide reopening of the app
 * and a service restart. The three methods are registered only when the runtime flag enables them
 * at start. They share one semaphore, so a release and a recovery check never interleave. A
 * successful release sets a flag that later prepare or restart calls need before they can trigger
 * the restart delegate.
 */
using AlvaTo.Common.Ipc;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Ipc;

/// <summary>
/// Exposes the QA emergency exit and recovery methods only when the runtime flag enables them.
/// </summary>
public sealed class QaEmergencyExitHandler : IHostedService, IDisposable
{
    private ILocalIpcServer _ipc;
    private Func<CancellationToken, Task> _release;
    private string _runtimeFlag;
    private ILogger _logger;
    private Func<bool> _isEmergencyRecovery;
    private Action _restartService;
    private readonly SemaphoreSlim _recoveryGate = new(1, 1);
    /// <summary>
    /// Set only after _release finishes without throwing. It is reset at the start of each attempt,
    /// so a failed retry clears an earlier success.
    /// </summary>
    private bool _releaseCompleted;
    /// <summary>
    /// Latches after the first restart request, so repeated qa.recovery.restart calls invoke
    /// _restartService at most once per instance.
    /// </summary>
    private bool _restartRequested;

    public QaEmergencyExitHandler(
        ILocalIpcServer ipc,
        Func<CancellationToken, Task> release,
        string runtimeFlag,
        ILogger logger,
        Func<bool> isEmergencyRecovery = null,
        Action restartService = null)
    {
        _ipc = ipc;
        _release = release;
        _runtimeFlag = runtimeFlag;
        _logger = logger;
        _isEmergencyRecovery = isEmergencyRecovery;
        _restartService = restartService;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (QaEmergencyExit.IsEnabled(_runtimeFlag))
        {
            _ipc.Register("qa.emergency-exit", HandleAsync);
            _ipc.Register("qa.recovery.prepare", PrepareAsync);
            _ipc.Register("qa.recovery.restart", PrepareAsync);
            _logger.Warning("QA emergency exit enabled for this device-test service instance");
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task<RpcEnvelope> HandleAsync(RpcEnvelope request, CancellationToken ct)
    {
        // The 15-second budget covers both waiting for the gate and the release itself; the
        // caller's token is not used. A timeout while waiting throws before the try block, so no
        // error envelope is built and the gate is not released.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await _recoveryGate.WaitAsync(timeout.Token).ConfigureAwait(false);
        try
        {
            _releaseCompleted = false;
            await _release(timeout.Token).ConfigureAwait(false);
            _releaseCompleted = true;
            return request.Id.WithParams("response", request.Method,
                new QaEmergencyExitResponse(true));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "QA emergency release incomplete; retry is allowed");
            return request.Id.WithParams("error", request.Method,
                new { code = "release_incomplete", message = "Local release could not be verified. Retry recovery." });
        }
        finally
        {
            _recoveryGate.Release();
        }
    }

    private async Task<RpcEnvelope> PrepareAsync(RpcEnvelope request, CancellationToken ct)
    {
        await _recoveryGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Outside emergency recovery, or when no predicate was supplied, the reply is
            // QaRecoveryPreparation(true) and the release state is not checked.
            if (_isEmergencyRecovery?.Invoke() != true)
                return request.Id.WithParams("response", request.Method,
                    new QaRecoveryPreparation(true));

            if (!_releaseCompleted || _restartService is null)
                return request.Id.WithParams("error", request.Method,
                    new { code = "recovery_incomplete", message = "Complete local emergency release before reopening." });

            // qa.recovery.prepare shares this handler but never restarts. The flag is set after
            // the call, so if _restartService throws, the next restart call tries again.
            if (request.Method == "qa.recovery.restart" && !_restartRequested)
            {
                _logger.Warning("QA app reopened after verified release; requesting fresh Service lifetime");
                _restartService();
                _restartRequested = true;
            }
            return request.Id.WithParams("response", request.Method,
                new QaRecoveryPreparation(false));
        }
        finally
        {
            _recoveryGate.Release();
        }
    }

    public void Dispose() => _recoveryGate.Dispose();
}
