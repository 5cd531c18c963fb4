using System.Diagnostics;
using Serilog;

namespace AlvaTo.Service.Guards;

/// <summary>
/// <see cref="IProcessEventSource"/> that polls <see cref="Process.GetProcesses()"/> and raises
/// <see cref="ProcessStarted"/> for every process that was not there at the previous poll.
/// Processes already running at start are not reported: ProcessGuard sweeps those through its
/// <see cref="IRunningProcessSnapshotSource"/>.
/// </summary>
public sealed class PollingProcessEventSource : IProcessEventSource
{
    /// <summary>Poll period used when none is given.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(500);

    private readonly ILogger _logger;
    private readonly TimeSpan _interval;
    private HashSet<(int Pid, string Name)> _known = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private bool _disposed;

    public bool IsStarted { get; private set; }
    public int UnregisterCount { get; private set; }
    public event EventHandler<ProcessStartObservation>? ProcessStarted;

    public PollingProcessEventSource(ILogger logger, TimeSpan? interval = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<PollingProcessEventSource>();
        _interval = interval ?? DefaultInterval;
    }

    public Task StartAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ct.ThrowIfCancellationRequested();
        if (IsStarted) return Task.CompletedTask;

        // The first snapshot is the baseline; only later arrivals are raised.
        _known = Poll(raise: false);
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => PollLoopAsync(_cts.Token));
        IsStarted = true;
        _logger.Information("PollingProcessEventSource 시작 (interval={Interval})", _interval);
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        // Counted only while started, so stop followed by dispose counts once.
        if (!IsStarted) return;
        IsStarted = false;
        UnregisterCount++;

        _cts!.Cancel();
        try
        {
            await _loop!.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        _cts.Dispose();
        _cts = null;
        _loop = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopAsync().GetAwaiter().GetResult();
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(_interval);
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            try
            {
                _known = Poll(raise: true);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "PollingProcessEventSource: 프로세스 조회 실패");
            }
        }
    }

    /// <summary>
    /// Reads the process list and returns its keys. With <paramref name="raise"/>, every key that
    /// the previous list lacked is raised as a start. A pid is keyed with its name, so a reused pid
    /// under another name counts as a new process.
    /// </summary>
    private HashSet<(int Pid, string Name)> Poll(bool raise)
    {
        var now = DateTimeOffset.UtcNow;
        var current = new HashSet<(int Pid, string Name)>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                string name;
                try { name = process.ProcessName; }
                catch (InvalidOperationException) { continue; }

                var key = (process.Id, name);
                current.Add(key);
                if (!raise || _known.Contains(key)) continue;

                if (RunningProcessSnapshotSource.TryObserve(process, now) is { } observation)
                    ProcessStarted?.Invoke(this, observation);
            }
        }
        return current;
    }
}
