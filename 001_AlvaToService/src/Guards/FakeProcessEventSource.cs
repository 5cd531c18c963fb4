/*
 * Test double for a process-start source: StartAsync and StopAsync only flip IsStarted, and Fire
 * raises ProcessStarted synchronously on the caller's thread, so tests decide exactly when
 * observations arrive.
 */
namespace AlvaTo.Service.Guards;

/// <summary>Deterministic observation stream for guard tests.</summary>
internal sealed class FakeProcessEventSource : IProcessEventSource, IDisposable
{
    public bool IsStarted { get; private set; }
    public int UnregisterCount { get; private set; }
    public event EventHandler<ProcessStartObservation>? ProcessStarted;

    public Task StartAsync(CancellationToken ct)
    {
        IsStarted = true;
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        // A stop is counted only while started, so StopAsync followed by Dispose increments
        // UnregisterCount once.
        if (IsStarted)
        {
            IsStarted = false;
            UnregisterCount++;
        }
        return Task.CompletedTask;
    }

    public void Fire(ProcessStartObservation observation)
        => ProcessStarted?.Invoke(this, observation);

    public void Dispose()
    {
        if (IsStarted)
        {
            IsStarted = false;
            UnregisterCount++;
        }
    }
}
