/*
 * Accepts screen-lock set requests over IPC under a current and a legacy method name, reads a
 * lenient boolean and an optional reason, and broadcasts a screen.lock.changed event to IPC
 * clients before replying. Property lookup falls back to case-insensitive matching. Boolean
 * parsing accepts JSON booleans, the numbers 0 and 1, and strings such as "true" or "1".
 * ScreenLockReasonPolicy bounds the reason and supplies a fallback.
 */
using AlvaTo.Common.Ipc;
using Microsoft.Extensions.Hosting;
using Serilog;
using System.Text.Json;

namespace AlvaTo.Service.Ipc;

/// <summary>GUI 프로세스의 공유 ScreenLock 상태 브리지.</summary>
public sealed class ScreenLockIpcHandlers : IHostedService
{
    public const string SetScreenLockMethod = "screen.lock.set";
    public const string LegacySetIsScreenLockedMethod = "cAPI.setIsScreenLocked";
    public const string ScreenLockChangedMethod = "screen.lock.changed";

    private readonly ILocalIpcServer _ipc;
    private readonly ILogger _logger;

    public ScreenLockIpcHandlers(ILocalIpcServer ipc, ILogger logger)
    {
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _logger = logger?.ForContext<ScreenLockIpcHandlers>()
            ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _ipc.Register(SetScreenLockMethod, HandleSetScreenLockAsync);
        _ipc.Register(LegacySetIsScreenLockedMethod, HandleSetScreenLockAsync);
        _logger.Information("ScreenLockIpcHandlers: {SetMethod} / {LegacyMethod} registered",
            SetScreenLockMethod,
            LegacySetIsScreenLockedMethod);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task<RpcEnvelope> HandleSetScreenLockAsync(RpcEnvelope req, CancellationToken ct)
    {
        // "locked" wins when it is readable. If it is absent or unreadable, "isScreenLocked" is
        // tried, so {"locked":"maybe","isScreenLocked":true} yields true.
        if (!TryGetBoolean(req.Params, "locked", out var locked)
            && !TryGetBoolean(req.Params, "isScreenLocked", out locked))
        {
            return BuildError(req.Id, req.Method, "bad_request", "locked (boolean or boolean string) required.");
        }

        // Without a usable reason, the method name becomes the reason, so the event records which
        // method set the lock.
        var reason = ScreenLockReasonPolicy.Normalize(TryGetString(req.Params, "reason"), req.Method);
        var changed = Guid.NewGuid().ToString("N").WithParams(
            "event",
            ScreenLockChangedMethod,
            new { locked, reason });

        // The broadcast runs before the log and the reply, so if it throws, the caller gets no
        // accepted reply.
        await _ipc.BroadcastEventAsync(changed, ct).ConfigureAwait(false);
        _logger.Information("Screen lock changed from IPC locked={Locked} reason={Reason}",
            locked,
            reason);

        return BuildOk(req.Id, req.Method, new { accepted = true, locked });
    }

    private static bool TryGetBoolean(JsonElement payload, string name, out bool value)
    {
        value = false;
        if (!TryGetProperty(payload, name, out var element))
            return false;
        return TryReadBoolean(element, out value);
    }

    private static string? TryGetString(JsonElement payload, string name)
    {
        return TryGetProperty(payload, name, out var element)
            && element.ValueKind == JsonValueKind.String
                ? element.GetString()
                : null;
    }

    private static bool TryReadBoolean(JsonElement element, out bool value)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.True:
            case JsonValueKind.False:
                value = element.GetBoolean();
                return true;
            // bool.TryParse ignores case and surrounding whitespace, so " TRUE " reads as true. A
            // failed parse falls through to the integer-string case below.
            case JsonValueKind.String when bool.TryParse(element.GetString(), out value):
                return true;
            // Only the integers 0 and 1 count; 2 or 1.5 fall through and return false.
            case JsonValueKind.Number when element.TryGetInt32(out var i) && i is 0 or 1:
                value = i == 1;
                return true;
            case JsonValueKind.String when int.TryParse(element.GetString(), out var si) && si is 0 or 1:
                value = si == 1;
                return true;
        }

        value = false;
        return false;
    }

    /// <summary>
    /// Tries an exact-name match first, then the first property whose name matches ignoring case.
    /// So {"Locked":"1"} resolves to locked = true through the integer-string case.
    /// </summary>
    private static bool TryGetProperty(JsonElement payload, string name, out JsonElement element)
    {
        element = default;
        if (payload.ValueKind != JsonValueKind.Object)
            return false;

        if (payload.TryGetProperty(name, out element))
            return true;

        foreach (var property in payload.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                element = property.Value;
                return true;
            }
        }

        return false;
    }

    private static RpcEnvelope BuildOk(string id, string method, object payload)
        => id.WithParams("response", method, payload);

    private static RpcEnvelope BuildError(string id, string method, string code, string message)
        => id.WithParams("error", method, new { code, message });
}

/// <summary>
/// The reason chain is the normalized raw reason, then the normalized method name, then the
/// screen.lock.set constant. Each step is bounded to 120 characters by CompactText.Normalize, and
/// the next step is used only when it returns null.
/// </summary>
internal static class ScreenLockReasonPolicy
{
    public const int MaxReasonLength = 120;

    public static string Normalize(string rawReason, string fallbackReason)
    {
        return AlvaTo.Common.Text.CompactText.Normalize(rawReason, MaxReasonLength)
            ?? AlvaTo.Common.Text.CompactText.Normalize(fallbackReason, MaxReasonLength)
            ?? ScreenLockIpcHandlers.SetScreenLockMethod;
    }
}
