using System.Text.Json;
using AlvaTo.Common.Ipc;
using Serilog;

namespace AlvaTo.Student.UI;

/// <summary>
/// Listens for screenshare.stats events and raises StatsUpdated for each one; when none has
/// arrived for <see cref="StaleAfter"/>, StatsStale fires once until the next event.
/// </summary>
public sealed class ScreenShareStatsController : IDisposable
{
    public const string EventMethod = "screenshare.stats";

    /// <summary>Silence after which the last stats no longer describe the share.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(5);

    private readonly IPipeClient _pipe;
    private readonly ILogger _logger;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private IDisposable? _subscription;
    private ITimer? _timer;
    private DateTimeOffset? _lastUpdate;
    private bool _disposed;

    public ScreenShareStatsController(IPipeClient pipe, ILogger logger, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        ArgumentNullException.ThrowIfNull(logger);
        _pipe = pipe;
        _logger = logger.ForContext<ScreenShareStatsController>();
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Raised on the pipe thread with each parsed event.</summary>
    public event EventHandler<ScreenShareStats>? StatsUpdated;

    /// <summary>Raised on a timer thread when stats stopped arriving.</summary>
    public event EventHandler? StatsStale;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // One subscription and one timer per instance.
        if (_subscription is not null) throw new InvalidOperationException("Already started.");
        _subscription = _pipe.SubscribeEvents(new Observer(this));
        // Checked once a second, so StatsStale fires between 5 and about 6 s after the last event.
        _timer = _clock.CreateTimer(_ => CheckStale(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private void OnEvent(RpcEnvelope envelope)
    {
        if (_disposed || envelope.Method != EventMethod) return;
        ScreenShareStats? stats;
        try
        {
            // Unreadable payloads are logged at debug level and dropped.
            stats = envelope.Params.Deserialize<ScreenShareStats>(RpcEnvelopeExtensions.CamelCaseOptions);
        }
        catch (JsonException ex)
        {
            _logger.Debug(ex, "screenshare.stats payload unreadable");
            return;
        }
        // A null payload or missing Layers is ignored and does not refresh the stale timer.
        if (stats?.Layers is null) return;
        // The time is stored before raising, so a handler never sees stats that are already stale.
        lock (_gate) _lastUpdate = _clock.GetUtcNow();
        StatsUpdated?.Invoke(this, stats);
    }

    private void CheckStale()
    {
        lock (_gate)
        {
            if (_disposed || _lastUpdate is not { } last || _clock.GetUtcNow() - last < StaleAfter) return;
            // Clearing it makes StatsStale fire once. The next event re-arms it.
            _lastUpdate = null;
        }
        // Raised outside the lock so a handler cannot block the pipe thread's update.
        StatsStale?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The timer stops before the subscription ends.
        _timer?.Dispose();
        _subscription?.Dispose();
    }

    private sealed class Observer(ScreenShareStatsController owner) : IObserver<RpcEnvelope>
    {
        public void OnNext(RpcEnvelope value) => owner.OnEvent(value);

        /// <summary>
        /// Pipe errors and completion are ignored. The timer keeps running, so StatsStale still
        /// fires.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}
