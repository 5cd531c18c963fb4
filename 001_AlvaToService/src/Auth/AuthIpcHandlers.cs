/*
 * Exposes three local IPC methods through which the core stores, reads and clears a JWT in an
 * ITokenStore, answering each request with an envelope built by RpcEnvelopeExtensions.WithParams.
 * StartAsync registers the handlers, and StopAsync leaves them registered. Set and clear share one
 * semaphore, so comparing the stored token with the new one and then writing cannot interleave
 * with another change. A set whose parsed ClientId differs from the stored one runs the optional
 * onCleared callback, and so does every clear. A set with the same ClientId only replaces the
 * token.
 */
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Ipc;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Auth;

/// <summary>
/// Core ↔ Service 의 JWT 교환 채널.
///   - auth.token.set   { token }              → ITokenStore.SetAsync
///   - auth.token.get   {}                     → { hasToken, token? }
///   - auth.token.clear {}                     → ITokenStore.ClearAsync
///
/// clientId 가 다른 토큰으로 새 set(로그인 전환) 이거나 clear(로그아웃) 발생 시 onCleared 콜백
/// 호출. 같은 clientId 로 refresh 토큰 갱신 set 은 콜백을 호출하지 않음.
/// </summary>
public sealed class AuthIpcHandlers : IHostedService, IDisposable
{
    private readonly ILocalIpcServer _ipc;
    private readonly ITokenStore _store;
    private readonly ILogger _logger;
    private readonly Func<CancellationToken, Task>? _onCleared;
    /// <summary>
    /// This holds a single permit, so set and clear run one at a time. Get never takes it and may
    /// read while a change is in progress.
    /// </summary>
    private readonly SemaphoreSlim _changes = new(1, 1);

    public AuthIpcHandlers(
        ILocalIpcServer ipc,
        ITokenStore store,
        ILogger logger,
        Func<CancellationToken, Task>? onCleared = null)
    {
        _ipc     = ipc     ?? throw new ArgumentNullException(nameof(ipc));
        _store   = store   ?? throw new ArgumentNullException(nameof(store));
        _logger  = logger  ?? throw new ArgumentNullException(nameof(logger));
        _onCleared = onCleared;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _ipc.Register("auth.token.set",   HandleSetAsync);
        _ipc.Register("auth.token.get",   HandleGetAsync);
        _ipc.Register("auth.token.clear", HandleClearAsync);
        _logger.Information("AuthIpcHandlers: auth.token.set/get/clear 3개 메서드 등록됨");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task<RpcEnvelope> HandleSetAsync(RpcEnvelope req, CancellationToken ct)
    {
        // The token is checked before the lock is taken, so a malformed request is rejected
        // without waiting behind a change.
        var token = ExtractToken(req.Params);
        if (token is null)
            return BuildError(req.Id, "auth.token.set", "bad_request", "token (string) required.");

        // If the wait is cancelled, it throws before the try block, so Release is never called for
        // a permit that was not taken.
        await _changes.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // 로그인 전환 감지 : 이전 토큰의 clientId 와 새 토큰의 clientId 가 다르면 진행 중
            // proctoring 을 강제 정리. 같은 clientId 의 refresh 토큰 갱신은 정리하지 않음.
            var prevToken    = await _store.GetAsync(ct).ConfigureAwait(false);
            var prevIdentity = JwtClaimsParser.GetIdentity(prevToken);
            var newIdentity  = JwtClaimsParser.GetIdentity(token);

            // The ClientId values are compared, not the tokens. For example, stored A and new B
            // runs the callback, while stored A and new A does not. The callback runs before
            // SetAsync, so if it throws, the new token is not stored.
            if (prevIdentity?.ClientId != newIdentity?.ClientId && _onCleared is not null)
                await _onCleared(ct).ConfigureAwait(false);

            await _store.SetAsync(token, ct).ConfigureAwait(false);
            return RpcEnvelopeExtensions.WithParams(req.Id, "response", "auth.token.set", new { ok = true },
                RpcEnvelopeExtensions.CamelCaseOptions);
        }
        finally { _changes.Release(); }
    }

    private async Task<RpcEnvelope> HandleGetAsync(RpcEnvelope req, CancellationToken ct)
    {
        var token = await _store.GetAsync(ct).ConfigureAwait(false);
        // When no token is stored, this returns hasToken false and a null token.
        return RpcEnvelopeExtensions.WithParams(req.Id, "response", "auth.token.get",
            new { hasToken = token is not null, token }, RpcEnvelopeExtensions.CamelCaseOptions);
    }

    private async Task<RpcEnvelope> HandleClearAsync(RpcEnvelope req, CancellationToken ct)
    {
        await _changes.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The store is cleared before the callback runs, so a failing callback still leaves
            // the user logged out and the error propagates.
            await _store.ClearAsync(ct).ConfigureAwait(false);
            // 로그아웃 : 진행 중 proctoring 강제 정리.
            if (_onCleared is not null)
                await _onCleared(ct).ConfigureAwait(false);
            return RpcEnvelopeExtensions.WithParams(req.Id, "response", "auth.token.clear", new { ok = true },
                RpcEnvelopeExtensions.CamelCaseOptions);
        }
        finally { _changes.Release(); }
    }

    /// <summary>
    /// A non-object payload, a missing key, a non-string value and an empty string all return null,
    /// which the caller reports as bad_request. A whitespace-only token passes.
    /// </summary>
    private static string? ExtractToken(JsonElement payload)
    {
        if (payload.ValueKind == JsonValueKind.Object &&
            TryGetProperty(payload, "token", out var v) &&
            v.ValueKind == JsonValueKind.String)
        {
            var s = v.GetString();
            return string.IsNullOrEmpty(s) ? null : s;
        }
        return null;
    }

    private static bool TryGetProperty(JsonElement payload, string name, out JsonElement value)
    {
        if (payload.ValueKind == JsonValueKind.Object)
        {
            // An exact-case match is tried first. After that, the first property in document order
            // that matches ignoring case is used, so "Token" or "TOKEN" is also accepted.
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

    /// <summary>
    /// Errors go out as an "error" envelope whose camelCase params hold code and message.
    /// </summary>
    private static RpcEnvelope BuildError(string id, string method, string code, string message)
        => RpcEnvelopeExtensions.WithParams(id, "error", method, new { code, message },
            RpcEnvelopeExtensions.CamelCaseOptions);

    public void Dispose()
    {
        _changes.Dispose();
        GC.SuppressFinalize(this);
    }
}
