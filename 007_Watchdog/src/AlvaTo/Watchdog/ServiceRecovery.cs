/*
 * Restarts a service by polling an IServiceRecoverySession: each pass refreshes its status, then
 * starts a stopped service, sends one stop to a running or paused one, or waits and looks again.
 * Stop and start are each requested at most once per call, and the call returns once a start was
 * requested and the service reports Running. Cancellation, the deadline and a disabled start type
 * are checked on every pass and end the call with an exception.
 */
using System.Diagnostics;
using System.ServiceProcess;
using TimeoutException = System.TimeoutException;

namespace AlvaTo.Watchdog;

/// <summary>
/// Deterministic least-privilege service-lifecycle state machine:
/// cooperative stop escalation followed by start. The watchdog
/// never relaxes process access, requests NT SYSTEM or SeDebugPrivilege,
/// grants wildcard APC access, or targets unrelated processes.
/// </summary>
public static class ServiceRecovery
{
    /// <summary>
    /// Executes restart-if-running/start-if-stopped with absolute deadline
    /// enforcement and no retries inside one invocation.
    /// </summary>
    public static async Task RestartAsync(
        IServiceRecoverySession service,
        TimeSpan timeout,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero);

        // Timed from entry, so the timeout bounds the whole stop-then-start sequence rather than
        // each phase.
        Stopwatch elapsed = Stopwatch.StartNew();
        bool stopRequested = false;
        bool startRequested = false;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (elapsed.Elapsed >= timeout)
            {
                throw new TimeoutException("Service recovery deadline exceeded.");
            }

            // Refreshing before reading Status and IsDisabled makes each pass act on current SCM
            // state, not a cached value.
            service.Refresh();
            if (service.IsDisabled)
            {
                throw new InvalidOperationException("Disabled service recovery is not permitted.");
            }

            // Running counts only after this call's own Start; a Running service seen earlier gets
            // stopped below instead.
            if (startRequested && service.Status == ServiceControllerStatus.Running)
            {
                return;
            }

            if (service.Status == ServiceControllerStatus.Stopped && !startRequested)
            {
                service.Start();
                startRequested = true;
                continue;
            }

            // Once a stop was sent, states such as StopPending fall through to the wait until
            // Stopped is observed.
            if (!stopRequested
                && !startRequested
                && service.Status is ServiceControllerStatus.Running or ServiceControllerStatus.Paused)
            {
                service.RequestStop();
                stopRequested = true;
                continue;
            }

            TimeSpan remaining = timeout - elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                throw new TimeoutException("Service recovery deadline exceeded.");
            }

            // Waits 100 ms, or only what is left of the deadline; with 40.3 ms left it waits 41
            // ms, so the next pass throws the timeout.
            await Task.Delay(
                    TimeSpan.FromMilliseconds(Math.Min(
                        100,
                        Math.Ceiling(remaining.TotalMilliseconds))),
                    ct)
                .ConfigureAwait(false);
        }
    }
}
