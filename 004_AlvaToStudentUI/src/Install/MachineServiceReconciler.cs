namespace AlvaTo.Student.UI.Install;

/// <summary>
/// Brings the services to their managed definitions within one budget: every existing service is
/// checked and stopped in stop order, then each is created or reconfigured and verified, the
/// caller's hook runs, and the services marked to start are started in reverse (start) order.
/// </summary>
internal sealed class MachineServiceReconciler(IMachineServiceRuntime runtime)
{
    /// <summary>
    /// Each stop request and each stop wait is capped at ten seconds, and the overall budget can
    /// cut it shorter.
    /// </summary>
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    private readonly IMachineServiceRuntime _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));

    public MachineServiceReconcileResult Reconcile(
        IReadOnlyList<MachineServiceDefinition> definitionsInStopOrder,
        TimeSpan budget,
        Action beforeStart)
    {
        ArgumentNullException.ThrowIfNull(definitionsInStopOrder);
        ArgumentNullException.ThrowIfNull(beforeStart);
        var startedAt = _runtime.GetTimestamp();
        // Remaining is recomputed on every call, so each step sees the time left in the whole
        // reconcile, not a per-service share.
        TimeSpan Remaining() => budget - _runtime.ElapsedSince(startedAt);

        // Nothing is created or changed until every existing service is trusted and stopped, so a
        // rejection or timeout here leaves all registrations as they were.
        foreach (var definition in definitionsInStopOrder)
        {
            var snapshot = _runtime.Query(definition.Name);
            // A service pending deletion cannot be recreated until its last handle closes, which
            // may take a restart.
            if (snapshot.IsMarkedForDelete)
            {
                return new(MachineServiceReconcileOutcome.RebootRequired, definition.Name, "Service is marked for deletion.");
            }

            if (snapshot.State == ServiceLifecycleState.Missing)
            {
                continue;
            }

            if (!MachineServiceRegistrationPolicy.IsTrustedExisting(definition, snapshot)
                || !_runtime.HasSafeSecurityBoundary(definition.Name))
            {
                return new(MachineServiceReconcileOutcome.Rejected, definition.Name, "Existing service is not trusted.");
            }

            if (Stop(definition.Name, snapshot, Remaining) is { } stopFailure)
            {
                return stopFailure;
            }
        }

        foreach (var definition in definitionsInStopOrder)
        {
            if (Remaining() <= TimeSpan.Zero)
            {
                return new(MachineServiceReconcileOutcome.TimedOut, definition.Name, "Budget expired before registration.");
            }

            // The state is read again because the first pass saw it earlier; a service that
            // vanished since then is created rather than reconfigured.
            if (_runtime.Query(definition.Name).State == ServiceLifecycleState.Missing)
            {
                _runtime.Create(definition, Milliseconds(Remaining()));
            }
            else
            {
                _runtime.Configure(definition, Milliseconds(Remaining()));
            }

            if (Verify(definition) is { } verifyFailure)
            {
                return verifyFailure;
            }
        }

        // The hook runs once, only after every service is registered and verified and before any
        // start. An earlier failure returns without calling it.
        beforeStart();
        // Start order is the reverse of stop order, and only services flagged StartAfterReconcile
        // are started.
        foreach (var definition in definitionsInStopOrder.Reverse().Where(definition => definition.StartAfterReconcile))
        {
            if (Remaining() <= TimeSpan.Zero)
            {
                return new(MachineServiceReconcileOutcome.TimedOut, definition.Name, "Budget expired before start.");
            }

            _runtime.Start(definition.Name, Milliseconds(Remaining()));
            // Verification is repeated after start, so a registration changed while starting is
            // reported as VerificationFailed rather than success.
            if (Verify(definition) is { } verifyFailure)
            {
                return verifyFailure;
            }

            if (!_runtime.Query(definition.Name).IsActuallyRunning)
            {
                return new(MachineServiceReconcileOutcome.TimedOut, definition.Name, "Service did not reach running.");
            }
        }

        return new(MachineServiceReconcileOutcome.Succeeded);
    }

    /// <summary>
    /// Asks the service to stop, and when it does not stop in time kills the process held before the
    /// request. Null means the service is stopped.
    /// </summary>
    private MachineServiceReconcileResult? Stop(string serviceName, MachineServiceSnapshot snapshot, Func<TimeSpan> remaining)
    {
        if (snapshot.State == ServiceLifecycleState.Stopped)
        {
            return null;
        }

        // The process is held before the stop request so that a later kill targets the process
        // that was running then. A null lease means nothing can be killed, and a stuck service is
        // rejected.
        using var lease = _runtime.TryHoldServiceProcess(serviceName, snapshot);
        _runtime.RequestStop(serviceName, Milliseconds(Min(StopWait, remaining())));
        if (WaitStopped(serviceName, remaining))
        {
            return null;
        }

        if (remaining() <= TimeSpan.Zero)
        {
            return new(MachineServiceReconcileOutcome.TimedOut, serviceName, "Budget expired while stopping.");
        }

        if (lease is null)
        {
            return new(MachineServiceReconcileOutcome.Rejected, serviceName, "Service resisted stopping.");
        }

        // The kill wait is capped like the stop request, and the second WaitStopped then gets its
        // own ten seconds.
        _runtime.KillHeldServiceProcess(serviceName, lease, Milliseconds(Min(StopWait, remaining())));
        return WaitStopped(serviceName, remaining)
            ? null
            : new(MachineServiceReconcileOutcome.Rejected, serviceName, "Service resisted stopping.");
    }

    private bool WaitStopped(string serviceName, Func<TimeSpan> remaining)
    {
        var waitStarted = _runtime.GetTimestamp();
        // Any state other than Running ends the wait as stopped. At the 250 ms poll interval, one
        // wait makes about 40 polls before giving up.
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

    private MachineServiceReconcileResult? Verify(MachineServiceDefinition definition)
    {
        var current = _runtime.Query(definition.Name);
        if (current.State == ServiceLifecycleState.Missing)
        {
            return new(MachineServiceReconcileOutcome.Rejected, definition.Name, "Service does not exist after registration.");
        }

        return current.IsOwnProcess
               && ServiceRegistrationPolicy.IsExpected(current.BinaryPath, definition.DesiredExecutablePath, current.StartName)
            ? null
            : new(MachineServiceReconcileOutcome.VerificationFailed, definition.Name, "Service does not report the managed definition.");
    }

    private static TimeSpan Min(TimeSpan left, TimeSpan right) => left < right ? left : right;

    /// <summary>
    /// Timeouts passed to the runtime are at least 1 ms, so a spent budget still yields a positive
    /// value. For example, -5 s gives 1 and 30 days gives int.MaxValue.
    /// </summary>
    private static int Milliseconds(TimeSpan value) => (int)Math.Clamp(value.TotalMilliseconds, 1, int.MaxValue);
}
