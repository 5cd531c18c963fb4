/*
 * Exposes the IPC method "lockdown.escape" once the host starts the service. Each request's
 * passcode is checked by the validator, and a successful check makes the orchestrator leave
 * lockdown. Every validation outcome is turned into a response or error envelope that carries the
 * request id, built through RpcEnvelopeExtensions.WithParams. The handler keeps a failed-attempt
 * counter in the instance. A success resets it and only an invalid passcode increases it.
 */
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Ipc;
using Microsoft.Extensions.Hosting;
using Serilog;
namespace AlvaTo.Service.Lockdown;
public sealed record LockdownEscapeRequest(string Passcode);
public sealed record LockdownEscapeResponse(bool Ok, int Attempts, int LockoutSeconds);
public sealed class LockdownEscapeHandler : IHostedService
{
    private readonly ILocalIpcServer _ipc;
    private readonly PasscodeValidator _validator;
    private readonly LockdownOrchestrator _orchestrator;
    private readonly ILogger _logger;
    /// <summary>
    /// Counts Invalid results since the last Success. LockedOut and Disabled results leave it
    /// unchanged, and it can be read through FailedAttempts.
    /// </summary>
    private int _failedAttempts;
    public int FailedAttempts => _failedAttempts;
    public LockdownEscapeHandler(
        ILocalIpcServer ipc,
        PasscodeValidator validator,
        LockdownOrchestrator orchestrator,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(ipc);
        ArgumentNullException.ThrowIfNull(validator);
        ArgumentNullException.ThrowIfNull(orchestrator);
        ArgumentNullException.ThrowIfNull(logger);
        _ipc = ipc;
        _validator = validator;
        _orchestrator = orchestrator;
        _logger = logger.ForContext<LockdownEscapeHandler>();
    }
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Routing starts only here, when the host starts the service. StopAsync does nothing, so
        // the registration stays in place after stop.
        _ipc.Register("lockdown.escape", HandleAsync);
        _logger.Information("LockdownEscapeHandler: lockdown.escape 등록됨");
        return Task.CompletedTask;
    }
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    internal async Task<RpcEnvelope> HandleAsync(RpcEnvelope req, CancellationToken ct)
    {
        // A missing property, a non-string value or an empty string all come back as null, so the
        // request is rejected before the validator sees it.
        var passcode = ExtractPasscode(req.Params);
        if (passcode is null)
        {
            return BuildError(req.Id, "bad_request", "passcode (string) required.");
        }
        var result = _validator.Validate(passcode);
        switch (result)
        {
            case ValidationResult.Success:
                // The counter is reset before ExitAsync runs. If ExitAsync throws, the reset stays
                // and the exception leaves HandleAsync without a response being built here.
                _failedAttempts = 0;
                await _orchestrator.ExitAsync(ct).ConfigureAwait(false);
                _logger.Information("Lockdown escape 성공 — 해제 완료");
                // The caller gets this only after ExitAsync completes. Both counts are zero, and
                // failure paths send error envelopes with no counts.
                return BuildOk(req.Id, new LockdownEscapeResponse(true, 0, 0));
            case ValidationResult.Invalid:
                _failedAttempts++;
                _logger.Warning("Lockdown escape 실패 시도 {Count}", _failedAttempts);
                return BuildError(req.Id, "invalid_passcode", "incorrect");
            case ValidationResult.LockedOut:
                _logger.Warning("Lockdown escape lockout");
                return BuildError(req.Id, "lockout", "too many attempts");
            case ValidationResult.Disabled:
                _logger.Information("Lockdown escape 시도 — Stable 빌드에서 비활성");
                return BuildError(req.Id, "escape_disabled", "release build disables escape");
            // Catches any enum value not listed above.
            default:
                return BuildError(req.Id, "internal_error", "unknown validation result");
        }
    }
    /// <summary>
    /// For example, {"Passcode":"1234"} gives "1234" through the case-insensitive fallback, while
    /// {"passcode":""} or {"passcode":5} gives null.
    /// </summary>
    private static string? ExtractPasscode(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) return null;
        if (!TryGetProperty(payload, "passcode", out var v)) return null;
        if (v.ValueKind != JsonValueKind.String) return null;
        var s = v.GetString();
        return string.IsNullOrEmpty(s) ? null : s;
    }
    /// <summary>
    /// Tries an exact-name lookup first, then takes the first case-insensitive match in enumeration
    /// order. On a miss it sets value to default and returns false.
    /// </summary>
    private static bool TryGetProperty(JsonElement payload, string name, out JsonElement value)
    {
        if (payload.ValueKind == JsonValueKind.Object)
        {
            if (payload.TryGetProperty(name, out value)) return true;
            foreach (var p in payload.EnumerateObject())
            {
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = p.Value;
                    return true;
                }
            }
        }
        value = default;
        return false;
    }
    private static RpcEnvelope BuildOk(string id, object result) =>
        RpcEnvelopeExtensions.WithParams(id, "response", "lockdown.escape", result);
    /// <summary>
    /// Errors use kind "error" with an anonymous { code, message } object, under the same method
    /// name as successes.
    /// </summary>
    private static RpcEnvelope BuildError(string id, string code, string message) =>
        RpcEnvelopeExtensions.WithParams(id, "error", "lockdown.escape",
            new { code, message });
}
