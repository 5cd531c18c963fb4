namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Stops and deletes services within one budget and reports whether every one of them is gone.
/// Callers check that the services are theirs before asking for removal.
/// </summary>
internal sealed class BoundedServiceUninstaller(IServiceUninstallRuntime runtime)
{
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    private readonly IServiceUninstallRuntime _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));

    /// <summary>
    /// False when a service resisted stopping or still existed when the budget ran out; a service
    /// that is only marked for delete still counts as present.
    /// </summary>
    public bool Remove(IReadOnlyCollection<string> serviceNames, TimeSpan budget)
    {
        ArgumentNullException.ThrowIfNull(serviceNames);
        var startedAt = _runtime.GetTimestamp();
        TimeSpan Remaining() => budget - _runtime.ElapsedSince(startedAt);

        foreach (var serviceName in serviceNames)
        {
            var snapshot = _runtime.Query(serviceName);
            if (snapshot.State == ServiceLifecycleState.Missing)
            {
                continue;
            }

            if (snapshot.State == ServiceLifecycleState.Running && !Stop(serviceName, snapshot, Remaining))
            {
                return false;
            }

            _runtime.RequestDelete(serviceName, Milliseconds(Remaining()));
        }

        foreach (var serviceName in serviceNames)
        {
            while (_runtime.Query(serviceName).State != ServiceLifecycleState.Missing)
            {
                if (Remaining() <= TimeSpan.Zero)
                {
                    return false;
                }

                _runtime.Delay(PollInterval);
            }
        }

        return true;
    }

    private bool Stop(string serviceName, MachineServiceSnapshot snapshot, Func<TimeSpan> remaining)
    {
        using var lease = _runtime.TryHoldServiceProcess(serviceName, snapshot);
        _runtime.RequestStop(serviceName, Milliseconds(Min(StopWait, remaining())));
        if (WaitStopped(serviceName, remaining))
        {
            return true;
        }

        if (lease is null || remaining() <= TimeSpan.Zero)
        {
            return false;
        }

        _runtime.KillHeldServiceProcess(serviceName, lease, Milliseconds(Min(StopWait, remaining())));
        return WaitStopped(serviceName, remaining);
    }

    private bool WaitStopped(string serviceName, Func<TimeSpan> remaining)
    {
        var waitStarted = _runtime.GetTimestamp();
        while (_runtime.Query(serviceName).State == ServiceLifecycleState.Running)
        {
            if (remaining() <= TimeSpan.Zero || _runtime.ElapsedSince(waitStarted) >= StopWait)
            {
                return false;
            }

            _runtime.Delay(PollInterval);
        }

        return true;
    }

    private static TimeSpan Min(TimeSpan left, TimeSpan right) => left < right ? left : right;

    private static int Milliseconds(TimeSpan value) => (int)Math.Clamp(value.TotalMilliseconds, 1, int.MaxValue);
}
