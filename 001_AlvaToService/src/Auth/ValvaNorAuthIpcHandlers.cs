using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Ipc;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Auth;

/// <summary>
/// UI-to-service IPC for Browser Client Auth's ValvaNor context.  Methods are
/// deliberately scoped to auth.valvanor.*; there is no read method for credentials.
/// </summary>
public sealed class ValvaNorAuthIpcHandlers : IHostedService
{
    private readonly ILocalIpcServer _ipc;
    private readonly IValvaNorAuthContextStore _store;
    private readonly ILogger _logger;

    public ValvaNorAuthIpcHandlers(ILocalIpcServer ipc, IValvaNorAuthContextStore store, ILogger logger)
    {
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Only set, status and clear are registered, and status answers with presence flags, so no
        // token value ever leaves through these handlers.
        _ipc.Register("auth.valvanor.set", HandleSetAsync);
        _ipc.Register("auth.valvanor.status", HandleStatusAsync);
        _ipc.Register("auth.valvanor.clear", HandleClearAsync);
        _logger.Information("ValvaNor auth IPC registered (set/status/clear; no credential read method)");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task<RpcEnvelope> HandleSetAsync(RpcEnvelope request, CancellationToken cancellationToken)
    {
        // A malformed payload returns a bad_request error and leaves the stored context untouched.
        if (!TryParse(request.Params, out var context))
        {
            return Error(request, "bad_request", "ValvaNor auth context is malformed.");
        }

        await _store.SetAsync(context, cancellationToken).ConfigureAwait(false);
        // silentReady comes from the context just parsed, not from a fresh read of the store.
        return Response(request, new { ok = true, silentReady = context.HasSilentActivationInputs });
    }

    private async Task<RpcEnvelope> HandleStatusAsync(RpcEnvelope request, CancellationToken cancellationToken)
    {
        var context = await _store.GetAsync(cancellationToken).ConfigureAwait(false);
        // With nothing stored, every flag is false. Whitespace-only values count as absent.
        return Response(request, new
        {
            configured = context is not null,
            hasRefreshToken = !string.IsNullOrWhiteSpace(context?.RefreshToken),
            hasActivationMintToken = !string.IsNullOrWhiteSpace(context?.ActivationMintToken),
            hasTenantId = !string.IsNullOrWhiteSpace(context?.TenantId),
            silentReady = context?.HasSilentActivationInputs == true,
        });
    }

    private async Task<RpcEnvelope> HandleClearAsync(RpcEnvelope request, CancellationToken cancellationToken)
    {
        await _store.ClearAsync(cancellationToken).ConfigureAwait(false);
        return Response(request, new { ok = true });
    }

    private static bool TryParse(JsonElement payload, out ValvaNorAuthContext? context)
    {
        context = null;
        // accessToken is the only required field. A non-object payload, or any field of the wrong
        // JSON type, rejects the whole context.
        if (payload.ValueKind != JsonValueKind.Object ||
            !TryString(payload, "accessToken", required: true, out var accessToken) ||
            !TryString(payload, "refreshToken", required: false, out var refreshToken) ||
            !TryString(payload, "activationMintToken", required: false, out var activationMintToken) ||
            !TryString(payload, "tenantId", required: false, out var tenantId))
        {
            return false;
        }

        DateTimeOffset? expiresAt = null;
        // A missing or null sessionExpiresAt leaves the expiry null. Any other non-string or
        // unparsable value rejects the payload. Times without an offset are read as UTC, and all
        // results are shifted to UTC, so a +02:00 time ends up two hours earlier.
        if (TryProperty(payload, "sessionExpiresAt", out var expiryValue) && expiryValue.ValueKind != JsonValueKind.Null)
        {
            if (expiryValue.ValueKind != JsonValueKind.String ||
                !DateTimeOffset.TryParse(expiryValue.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var parsed))
            {
                return false;
            }

            expiresAt = parsed;
        }

        context = new ValvaNorAuthContext(accessToken, refreshToken, activationMintToken, tenantId, expiresAt);
        return true;
    }

    private static bool TryString(JsonElement payload, string name, bool required, out string? result)
    {
        result = null;
        // Missing, null, empty and whitespace-only all mean absent. That is accepted for optional
        // fields and rejected for required ones.
        if (!TryProperty(payload, name, out var value) || value.ValueKind is JsonValueKind.Null) return !required;
        if (value.ValueKind != JsonValueKind.String) return false;
        result = value.GetString();
        if (string.IsNullOrWhiteSpace(result))
        {
            result = null;
            return !required;
        }

        // The cap is 16 * 1024 = 16384 UTF-16 characters, not bytes. One oversized field rejects
        // the whole payload.
        return result.Length <= 16 * 1024;
    }

    private static bool TryProperty(JsonElement payload, string name, out JsonElement value)
    {
        // An exact-case match is tried first. The fallback accepts any casing, and the first match
        // in document order wins.
        if (payload.TryGetProperty(name, out value)) return true;
        foreach (var property in payload.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// The reply echoes the request id and method so the client can pair it with its request.
    /// </summary>
    private static RpcEnvelope Response(RpcEnvelope request, object parameters)
        => RpcEnvelopeExtensions.WithParams<object>(request.Id, "response", request.Method, parameters, RpcEnvelopeExtensions.CamelCaseOptions);

    private static RpcEnvelope Error(RpcEnvelope request, string code, string message)
        => RpcEnvelopeExtensions.WithParams(request.Id, "error", request.Method, new { code, message }, RpcEnvelopeExtensions.CamelCaseOptions);
}
