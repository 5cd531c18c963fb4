using AlvaTo.Common.Ipc;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Guards;
using AlvaTo.Service.Ipc;
using AlvaTo.Service.Policy;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Lockdown;

/// <summary>
/// Enters the <see cref="LockdownStep"/> sequence whenever the policy mode becomes Proctoring and
/// leaves it whenever the mode leaves Proctoring, whatever changed the mode. Only the steps a part
/// of the service carries out are run: the mode itself is SetStrictPolicy, ApplyGuards goes
/// through <see cref="GuardOrchestrator"/>, and EnforceOverlay and DisableDevTools reach the student
/// app as <c>policy.changed</c> with <c>strict</c> and the mode.
/// </summary>
public sealed class LockdownOrchestrator : IHostedService
{
    /// <summary>Tells pipe clients (the student app's overlay and WebView lock) the strict state.</summary>
    public const string PolicyChangedMethod = "policy.changed";

    private readonly PolicyEngine _policy;
    private readonly ClassroomSessionState _classroom;
    private readonly GuardOrchestrator _guards;
    private readonly ILocalIpcServer _ipc;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    /// <summary>
    /// The last entry or exit queued; each runs after the one before, in the order of the mode
    /// changes.
    /// </summary>
    private Task _pending = Task.CompletedTask;
    private EventHandler<PolicyChangedEventArgs>? _handler;

    public LockdownOrchestrator(
        PolicyEngine policy,
        ClassroomSessionState classroom,
        GuardOrchestrator guards,
        ILocalIpcServer ipc,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(classroom);
        ArgumentNullException.ThrowIfNull(guards);
        ArgumentNullException.ThrowIfNull(ipc);
        ArgumentNullException.ThrowIfNull(logger);
        _policy = policy;
        _classroom = classroom;
        _guards = guards;
        _ipc = ipc;
        _logger = logger.ForContext<LockdownOrchestrator>();
    }

    /// <summary>Starts following the policy mode.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _handler = OnPolicyChanged;
        _policy.Changed += _handler;
        return Task.CompletedTask;
    }

    /// <summary>Stops following the policy mode.</summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (_handler is not null)
        {
            _policy.Changed -= _handler;
            _handler = null;
        }
        return Task.CompletedTask;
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

    /// <summary>Queues the entry or exit for a mode change into or out of Proctoring.</summary>
    private void OnPolicyChanged(object? sender, PolicyChangedEventArgs e)
    {
        if (e.RuleId != "mode" || (e.OldMode == PolicyMode.Proctoring) == (e.NewMode == PolicyMode.Proctoring))
            return;
        lock (_gate)
            _pending = _pending.ContinueWith(_ => ApplyAsync(e.NewMode), TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// ApplyGuards, then policy.changed for the overlay and developer tools, both with strict
    /// false on exit. A failure is logged; later mode changes still run.
    /// </summary>
    private async Task ApplyAsync(PolicyMode mode)
    {
        var strict = mode == PolicyMode.Proctoring;
        try
        {
            var applied = await _guards.ApplyAsync(strict, CancellationToken.None).ConfigureAwait(false);
            await _ipc.BroadcastEventAsync(
                Guid.NewGuid().ToString("N").WithParams(RpcKind.Event, PolicyChangedMethod, new { strict, mode = mode.ToString() }),
                CancellationToken.None).ConfigureAwait(false);
            _logger.Information("Lockdown strict={Strict} mode {Mode}: guards applied={Applied}", strict, mode, applied);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Lockdown strict={Strict} mode {Mode} failed", strict, mode);
        }
    }
}
