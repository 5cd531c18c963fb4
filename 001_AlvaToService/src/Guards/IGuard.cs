using System;

namespace AlvaTo.Service.Guards;

/// <summary>
/// Guard contract that receives the server policy mode
/// Idle/FocusTime/Proctoring.
/// </summary>
public interface IModeAwareGuard : IStrictModeGuard
{
    /// <summary>
    /// Mode-aware guards get the policy engine along with the mode, on top of the inherited strict
    /// switch.
    /// </summary>
    void ApplyMode(Policy.PolicyMode mode, Policy.PolicyEngine policy);
}

public interface IProcessEventSource : IDisposable
{
    Task StartAsync(CancellationToken ct);
    Task StopAsync();
    bool IsStarted { get; }
    int UnregisterCount { get; }
    event EventHandler<ProcessStartObservation>? ProcessStarted;
}

public interface IProcessTerminator
{
    bool TryKill(int pid);
}

/// <summary>
/// Ignore is the zero value, so a default outcome never terminates a process.
/// </summary>
public enum KillOutcome { Ignore, Terminate }
