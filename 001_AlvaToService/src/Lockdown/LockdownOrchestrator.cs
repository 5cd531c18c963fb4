using AlvaTo.Service.Backend;
using AlvaTo.Service.Guards;
using AlvaTo.Service.Policy;
using Serilog;

namespace AlvaTo.Service.Lockdown;

/// <summary>
/// Leaves the lockdown that the <see cref="LockdownStep"/> sequence entered: the strict policy is
/// dropped first, then the guards are released in reverse order.
/// </summary>
public sealed class LockdownOrchestrator
{
    private readonly PolicyEngine _policy;
    private readonly ClassroomSessionState _classroom;
    private readonly GuardOrchestrator _guards;
    private readonly ILogger _logger;

    public LockdownOrchestrator(
        PolicyEngine policy,
        ClassroomSessionState classroom,
        GuardOrchestrator guards,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(classroom);
        ArgumentNullException.ThrowIfNull(guards);
        ArgumentNullException.ThrowIfNull(logger);
        _policy = policy;
        _classroom = classroom;
        _guards = guards;
        _logger = logger.ForContext<LockdownOrchestrator>();
    }

    /// <summary>
    /// Returns to FocusTime while a class is on and to Idle otherwise, within one mode transition so
    /// no other mode change interleaves. The guards are released even when the engine refuses the
    /// mode, for example during emergency recovery where only Idle is allowed.
    /// </summary>
    public async Task ExitAsync(CancellationToken ct)
    {
        var target = ProctoringEndTargetPolicy.Resolve(_classroom.IsClassActive);
        bool changed;
        using (await _policy.AcquireModeTransitionAsync(ct).ConfigureAwait(false))
        {
            changed = _policy.SetModeWithinTransition(target, "lockdown.escape", allowProctoringExit: true);
        }
        var released = await _guards.ApplyAsync(false, ct).ConfigureAwait(false);
        _logger.Information(
            "Lockdown exited: mode {Mode} applied={Applied}, guards released={Released}",
            target, changed, released);
    }
}
