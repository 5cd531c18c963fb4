using AlvaTo.SignalRuntime.Sensors.Tier2;
using Microsoft.Extensions.Hosting;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Runs the camera while the vision exchange is active and offers each of its frames to the
/// exchange under the scope the camera runs for. Checked at start and at every scope change; a
/// camera that fails to start is logged and tried again at the next change.
/// </summary>
public sealed class ProctoringVisionCamera : IHostedService
{
    private readonly SemaphoreSlim _update = new(1, 1);
    private readonly IFrameProducer _producer;
    private readonly ProctoringVisionExchange _exchange;
    private readonly NativeObservationScopes _scopes;
    private readonly Serilog.ILogger _logger;
    private NativeObservationScope? _scope;
    private bool _running;
    private bool _stopped;

    public ProctoringVisionCamera(
        IFrameProducer producer,
        ProctoringVisionExchange exchange,
        NativeObservationScopes scopes,
        Serilog.ILogger logger)
    {
        _producer = producer ?? throw new ArgumentNullException(nameof(producer));
        _exchange = exchange ?? throw new ArgumentNullException(nameof(exchange));
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _logger = logger?.ForContext<ProctoringVisionCamera>() ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _producer.FrameAvailable += OnFrame;
        _scopes.LifecycleChanged += OnLifecycleChanged;
        return UpdateAsync();
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _scopes.LifecycleChanged -= OnLifecycleChanged;
        _producer.FrameAvailable -= OnFrame;
        await _update.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _stopped = true;
            _scope = null;
            if (_running) await _producer.StopAsync().ConfigureAwait(false);
            _running = false;
        }
        finally
        {
            _update.Release();
        }
    }

    /// <summary>
    /// Raised inside the session, consent or settings update; the camera is started or stopped
    /// off that thread.
    /// </summary>
    private void OnLifecycleChanged(object? sender, EventArgs args) => _ = Task.Run(UpdateAsync);

    private async Task UpdateAsync()
    {
        await _update.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_stopped) return;
            _scope = _exchange.CaptureScope();
            if (_scope is not null && !_running)
            {
                await _producer.StartAsync(CancellationToken.None).ConfigureAwait(false);
                _running = true;
                _logger.Information("Vision camera started for analysis");
            }
            else if (_scope is null && _running)
            {
                await _producer.StopAsync().ConfigureAwait(false);
                _running = false;
                _logger.Information("Vision camera stopped");
            }
        }
        catch (Exception ex)
        {
            _logger.Warning("Vision camera unavailable errorType={ErrorType} {Message}", ex.GetType().Name, ex.Message);
        }
        finally
        {
            _update.Release();
        }
    }

    private void OnFrame(object? sender, CameraFrame frame)
    {
        if (_scope is { } scope) _exchange.Offer(frame, scope);
    }
}
