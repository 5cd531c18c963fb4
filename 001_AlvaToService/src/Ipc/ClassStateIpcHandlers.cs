/*
 * Turns the interactive class state on or off from local IPC, mapping on to the FocusTime policy
 * mode and off to Idle. Three registered methods lead into ApplyAsync. class.state.set reads a
 * boolean and an optional reason from its params, while the two cAPI methods fix the value and
 * pass their own name as the reason. ApplyAsync holds the policy engine's mode transition for the
 * whole change, so the policy mode, classroom state, process guard and guard orchestrator are
 * updated in that order with no other transition in between. When the policy engine refuses the
 * mode, the caller gets a forbidden error and nothing else changes.
 */
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Guards;
using AlvaTo.Service.Policy;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Ipc;

/// <summary>Current-owner contract for Interactive mode and guards.</summary>
public sealed class ClassStateIpcHandlers : IHostedService
{
    private readonly ILocalIpcServer _ipc;
    private readonly ClassroomSessionState _classroomSessionState;
    private readonly PolicyEngine _policy;
    private readonly ILogger _logger;
    private readonly GuardOrchestrator? _orchestrator;
    private readonly ProcessGuard? _processGuard;

    public ClassStateIpcHandlers(
        ILocalIpcServer ipc,
        ClassroomSessionState classroomSessionState,
        PolicyEngine policy,
        ILogger logger,
        GuardOrchestrator? orchestrator = null,
        ProcessGuard? processGuard = null)
    {
        // The three required dependencies and the logger are rejected when null. The two guards
        // may be absent.
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _classroomSessionState = classroomSessionState ?? throw new ArgumentNullException(nameof(classroomSessionState));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        // ForContext tags every log entry from this instance with this class.
        _logger = logger?.ForContext<ClassStateIpcHandlers>() ?? throw new ArgumentNullException(nameof(logger));
        // A guard that is absent is skipped when ApplyAsync runs.
        _orchestrator = orchestrator;
        _processGuard = processGuard;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _ipc.Register("class.state.set", HandleClassStateSetAsync);
        _ipc.Register("cAPI.setClassOn", HandleLegacyClassOnAsync);
        _ipc.Register("cAPI.setClassOff", HandleLegacyClassOffAsync);
        _logger.Information("ClassStateIpcHandlers: class.state.set / cAPI.setClassOn / cAPI.setClassOff registered");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// The legacy methods ignore their params entirely.
    /// </summary>
    private Task<RpcEnvelope> HandleLegacyClassOnAsync(RpcEnvelope req, CancellationToken ct)
        => ApplyAsync(req.Id, req.Method, true, "cAPI.setClassOn", ct);

    private Task<RpcEnvelope> HandleLegacyClassOffAsync(RpcEnvelope req, CancellationToken ct)
        => ApplyAsync(req.Id, req.Method, false, "cAPI.setClassOff", ct);

    private Task<RpcEnvelope> HandleClassStateSetAsync(RpcEnvelope req, CancellationToken ct)
    {
        // Without a readable boolean the request fails as bad_request before any transition is
        // taken.
        if (!TryGetBoolean(req.Params, out var active))
            return Task.FromResult(BuildError(req.Id, "class.state.set", "bad_request", "active (boolean) required"));

        // A missing, non-string or blank reason falls back to the method name.
        var reason = TryGetString(req.Params, "reason") ?? "class.state.set";
        return ApplyAsync(req.Id, req.Method, active, reason, ct);
    }

    private async Task<RpcEnvelope> ApplyAsync(
        string id,
        string method,
        bool active,
        string reason,
        CancellationToken ct)
    {
        var mode = active ? PolicyMode.FocusTime : PolicyMode.Idle;
        // The transition is disposed when the method returns, including on the forbidden early
        // return.
        using var transition = await _policy.AcquireModeTransitionAsync(ct).ConfigureAwait(false);
        // A refusal returns before the classroom state or any guard is touched, so they keep their
        // previous settings.
        if (!_policy.TrySetInteractiveModeWithinTransition(mode, reason))
        {
            _logger.Warning(
                "Interactive class state 거부 active={Active} current={Current} reason={Reason}",
                active,
                _policy.Mode,
                reason);
            return BuildError(id, method, "forbidden", "interactive class state cannot downgrade Proctoring");
        }

        // The classroom flag is updated only after the policy mode is accepted, and before the
        // guards are reapplied.
        _classroomSessionState.SetClassActive(active);
        // The process guard receives the new mode together with the policy engine whose mode was
        // just set.
        _processGuard?.ApplyMode(mode, _policy);
        if (_orchestrator is not null)
            await _orchestrator.ApplyAsync(false, ct).ConfigureAwait(false);

        _logger.Information(
            "Class state updated active={Active} mode={Mode} reason={Reason}",
            active,
            mode,
            reason);
        // The mode is returned as its enum name, for example "FocusTime" when active is true.
        return BuildOk(id, method, new { accepted = true, active, mode = mode.ToString() });
    }

    private static bool TryGetBoolean(JsonElement parameters, out bool active)
    {
        // The first name that is present and readable wins. Example: with
        // {"active":"maybe","classActive":true}, "active" fails to read, so the result comes from
        // classActive and is true.
        foreach (var name in new[] { "active", "classActive", "isClassActive" })
            if (TryGetProperty(parameters, name, out var value) && TryReadBoolean(value, out active))
                return true;
        active = false;
        return false;
    }

    private static bool TryReadBoolean(JsonElement value, out bool parsed)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.True:
                parsed = true;
                return true;
            case JsonValueKind.False:
                parsed = false;
                return true;
            // Only the integers 0 and 1 are accepted. A 2 returns false, and a non-integer such as
            // 1.5 falls through to the default case.
            case JsonValueKind.Number when value.TryGetInt32(out var number):
                parsed = number == 1;
                return number is 0 or 1;
            // bool.TryParse accepts "true" and "false" in any letter case. Strings such as "1"
            // fail here and go on to the next case.
            case JsonValueKind.String when bool.TryParse(value.GetString(), out var parsedBoolean):
                parsed = parsedBoolean;
                return true;
            case JsonValueKind.String when int.TryParse(value.GetString(), out var parsedNumber):
                parsed = parsedNumber == 1;
                return parsedNumber is 0 or 1;
            default:
                parsed = false;
                return false;
        }
    }

    /// <summary>
    /// Blank strings are treated as absent, the same as a missing property or a non-string value.
    /// </summary>
    private static string? TryGetString(JsonElement parameters, string name)
    {
        if (!TryGetProperty(parameters, name, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        var text = value.GetString();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// An exact name match is tried first. Otherwise the first property whose name matches ignoring
    /// case is used, in document order.
    /// </summary>
    private static bool TryGetProperty(JsonElement parameters, string name, out JsonElement value)
    {
        if (parameters.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }

        if (parameters.TryGetProperty(name, out value))
            return true;

        foreach (var property in parameters.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                continue;
            value = property.Value;
            return true;
        }

        value = default;
        return false;
    }

    private static RpcEnvelope BuildOk(string id, string method, object payload) =>
        RpcEnvelopeExtensions.WithParams<object?>(id, "response", method, payload, RpcEnvelopeExtensions.CamelCaseOptions);

    /// <summary>
    /// Errors carry a code and message under the "error" kind, with the given id and method.
    /// </summary>
    private static RpcEnvelope BuildError(string id, string method, string code, string message) =>
        RpcEnvelopeExtensions.WithParams(id, "error", method, new { code, message }, RpcEnvelopeExtensions.CamelCaseOptions);
}
