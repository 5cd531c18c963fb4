/*
 * Hosted service that, at host start, registers two local IPC methods whose handlers read JSON
 * request params and feed local forwarder candidate URLs into MediaServerChannel. Two sources make
 * up the candidate list: an explicit list from the candidates method and a single URL taken from
 * the route-context method. Both sit in shared fields under one lock, and every update rebuilds
 * the whole list and hands it to the channel. The channel's result is then returned to the caller
 * as authority strings. Param lookup is lenient: names match without regard to case, and values
 * may come in several JSON forms.
 */
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Common.Media;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Media;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.Ipc;

/// <summary>
/// ライブ配信 (Backend media-server) 向けの IPC リクエストを処理するハンドラ。
///
/// 処理するメソッド:
///   - <see cref="SetLocalForwarderCandidatesMethod"/>
///   - <see cref="SetFocusTimeMediaRouteContextMethod"/>
/// </summary>
public sealed class MediaServerIpcHandlers : IHostedService
{
    /// <summary>local forwarder 候補（candidate URL 配列）を設定する。</summary>
    public const string SetLocalForwarderCandidatesMethod = "media.localForwarderCandidates.set";

    /// <summary>集中時間の経路コンテキストを設定する。</summary>
    public const string SetFocusTimeMediaRouteContextMethod = "media.routeContext.set";

    private readonly ILocalIpcServer _ipc;
    private readonly MediaServerChannel _channel;
    private readonly StreamQualityController? _streamQualityController;
    private readonly ILogger _logger;
    /// <summary>
    /// URL from the latest route-context call, or null when that call had none, failed
    /// normalization, or said the forwarder is unavailable; it is appended after the explicit
    /// candidates.
    /// </summary>
    private string? _routeLocalForwarderUrl;
    /// <summary>
    /// Serializes writes to both candidate sources together with the channel refresh, so the
    /// channel is always handed a list built from one consistent pair of values.
    /// </summary>
    private readonly object _localForwarderGate = new();
    /// <summary>
    /// Replaced as a whole by each candidates call; starts empty, so only the route URL counts
    /// until the first call.
    /// </summary>
    private IReadOnlyList<string> _localForwarderCandidateUrls = Array.Empty<string>();

    public MediaServerIpcHandlers(
        ILocalIpcServer ipc,
        MediaServerChannel channel,
        ILogger logger,
        StreamQualityController? streamQualityController = null)
    {
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _streamQualityController = streamQualityController;
        // ForContext tags every entry with this type as its source.
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext<MediaServerIpcHandlers>();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _ipc.Register(SetLocalForwarderCandidatesMethod, HandleSetLocalForwarderCandidatesAsync);
        _ipc.Register(SetFocusTimeMediaRouteContextMethod, HandleSetFocusTimeMediaRouteContextAsync);
        _logger.Information(
            "MediaServerIpcHandlers: {LocalForwarderMethod}, {RouteContextMethod} registered",
            SetLocalForwarderCandidatesMethod,
            SetFocusTimeMediaRouteContextMethod);
        return Task.CompletedTask;
    }

    /// <summary>
    /// No work is done here.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private Task<RpcEnvelope> HandleSetLocalForwarderCandidatesAsync(RpcEnvelope req, CancellationToken ct)
    {
        if (!TryGetLocalForwarderCandidates(req.Params, out var candidates))
            return Task.FromResult(BuildError(
                req.Id,
                SetLocalForwarderCandidatesMethod,
                "bad_request",
                "origins, urls, or candidates (string[]) required."));

        // Replaces the explicit list, so an empty array clears it while any route URL stays in
        // effect.
        var result = SetLocalForwarderCandidateUrls(candidates);
        _logger.Information(
            "MediaServerIpcHandlers local forwarder candidates changed={Changed} trustedEndpoints={Count}",
            result.Changed,
            result.BaseUrls.Count);
        return Task.FromResult(BuildOk(req.Id, SetLocalForwarderCandidatesMethod, new
        {
            accepted = true,
            changed = result.Changed,
            mediaEndpoints = result.BaseUrls.Select(static uri => uri.GetLeftPart(UriPartial.Authority)).ToArray(),
        }));
    }

    private Task<RpcEnvelope> HandleSetFocusTimeMediaRouteContextAsync(RpcEnvelope req, CancellationToken ct)
    {
        // A blank route is treated as missing; a valid one arrives trimmed.
        if (!TryGetString(req.Params, "route", out var route))
            return Task.FromResult(BuildError(
                req.Id,
                SetFocusTimeMediaRouteContextMethod,
                "bad_request",
                "route (string) required."));

        // Optional; stays an empty string when absent and is only logged, never echoed in the
        // response.
        TryGetString(req.Params, "reason", out var reason);
        var suppressed = StreamQualityRouteContextPolicy.IsPriorityBoostSuppressed(req.Params);
        // Recomputed on every call, so a route context without localForwarderUrl clears a route
        // URL set earlier.
        var endpointResult = SetRouteLocalForwarderCandidate(req.Params);
        // Without a controller the suppression flag is still computed and returned, but
        // qualityApplied reports false.
        _streamQualityController?.SetPriorityBoostSuppressed(suppressed, "media.routeContext:" + route);
        _logger.Information(
            "MediaServerIpcHandlers route context route={Route} reason={Reason} priorityBoostSuppressed={Suppressed} qualityApplied={Applied} localForwarderCandidateChanged={Changed} endpointCount={EndpointCount}",
            route,
            reason,
            suppressed,
            _streamQualityController != null,
            endpointResult.Changed,
            endpointResult.BaseUrls.Count);
        return Task.FromResult(BuildOk(req.Id, SetFocusTimeMediaRouteContextMethod, new
        {
            accepted = true,
            route,
            priorityBoostSuppressed = suppressed,
            qualityApplied = _streamQualityController != null,
            localForwarderCandidateChanged = endpointResult.Changed,
            mediaEndpoints = endpointResult.BaseUrls.Select(static uri => uri.GetLeftPart(UriPartial.Authority)).ToArray(),
        }));
    }

    private MediaServerEndpointUpdateResult SetLocalForwarderCandidateUrls(IReadOnlyList<string> origins)
    {
        lock (_localForwarderGate)
        {
            // ToArray copies the input, so later changes to the caller's list do not reach the
            // stored state.
            _localForwarderCandidateUrls = origins.ToArray();
            // Refreshing inside the lock keeps a concurrent route update from interleaving between
            // the store and the channel call.
            return RefreshLocalForwarderCandidates();
        }
    }

    private MediaServerEndpointUpdateResult SetRouteLocalForwarderCandidate(JsonElement payload)
    {
        lock (_localForwarderGate)
        {
            _routeLocalForwarderUrl = TryGetRouteLocalForwarderUrl(payload);
            return RefreshLocalForwarderCandidates();
        }
    }

    private MediaServerEndpointUpdateResult RefreshLocalForwarderCandidates()
    {
        return _channel.SetLocalForwarderCandidates(EnumerateLocalForwarderCandidateUrls().ToArray());
    }

    private IEnumerable<string> EnumerateLocalForwarderCandidateUrls()
    {
        // Explicit candidates come first in their given order; no duplicates are removed here.
        foreach (var origin in _localForwarderCandidateUrls)
            yield return origin;

        // The field is read once into a local so the null check and the yield use the same value.
        var routeUrl = _routeLocalForwarderUrl;
        if (!string.IsNullOrEmpty(routeUrl))
            yield return routeUrl;
    }

    // ---- IPC param helpers ----

    private static string? TryGetRouteLocalForwarderUrl(JsonElement payload)
    {
        // Only an explicit false (false, "false", 0 or "0") discards the URL; a missing or
        // unreadable flag is ignored.
        if (TryGetBool(payload, "localForwarderAvailable", out var available) && !available)
            return null;

        // The URL must pass the channel options' normalization and is then cut to its authority,
        // matching the form used in responses.
        return TryGetString(payload, "localForwarderUrl", out var url)
            && MediaServerChannelOptions.TryNormalizeLocalForwarderBaseUrl(url, out var baseUrl)
                ? baseUrl.GetLeftPart(UriPartial.Authority)
                : null;
    }

    private static bool TryGetLocalForwarderCandidates(JsonElement payload, out IReadOnlyList<string> values)
    {
        // Short-circuits in this order, so when several names are valid, origins wins over urls
        // and urls over candidates.
        return TryGetStringArray(payload, "origins", out values)
            || TryGetStringArray(payload, "urls", out values)
            || TryGetStringArray(payload, "candidates", out values);
    }

    private static bool TryGetStringArray(JsonElement payload, string name, out IReadOnlyList<string> values)
    {
        values = Array.Empty<string>();
        if (!TryGetProperty(payload, name, out var element))
            return false;

        if (element.ValueKind == JsonValueKind.String)
        {
            // A single string is split by the payload helper instead of being rejected.
            values = LocalForwarderCandidatePayload.ParseString(element.GetString());
            return true;
        }

        // Objects, numbers, booleans and null under this name are rejected.
        if (element.ValueKind != JsonValueKind.Array)
            return false;

        var list = new List<string>();
        foreach (var item in element.EnumerateArray())
        {
            // One non-string element rejects the whole array and resets the output to empty.
            if (item.ValueKind != JsonValueKind.String)
            {
                values = Array.Empty<string>();
                return false;
            }

            var text = item.GetString();
            // Blank entries are dropped and the others trimmed, e.g. [" a ", ""] gives ["a"]; an
            // all-blank array still succeeds with an empty list.
            if (!string.IsNullOrWhiteSpace(text))
                list.Add(text.Trim());
        }

        values = list;
        return true;
    }

    private static bool TryGetString(JsonElement payload, string name, out string value)
    {
        value = string.Empty;
        if (!TryGetProperty(payload, name, out var element)
            || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var text = element.GetString();
        if (string.IsNullOrWhiteSpace(text))
            return false;

        value = text.Trim();
        return true;
    }

    private static bool TryGetBool(JsonElement payload, string name, out bool value)
    {
        value = false;
        if (!TryGetProperty(payload, name, out var element))
            return false;

        // Accepted forms are JSON booleans, "true"/"false" strings, and 0 or 1 as a number or
        // string; anything else, such as 2 or "yes", returns false.
        if (element.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            value = element.GetBoolean();
            return true;
        }

        // bool.TryParse writes false into value on failure, which the later branches either
        // overwrite or reset.
        if (element.ValueKind == JsonValueKind.String && bool.TryParse(element.GetString(), out value))
            return true;

        if (element.ValueKind == JsonValueKind.Number
            && element.TryGetInt32(out var numeric)
            && numeric is 0 or 1)
        {
            value = numeric == 1;
            return true;
        }

        if (element.ValueKind == JsonValueKind.String
            && int.TryParse(element.GetString(), out var parsed)
            && parsed is 0 or 1)
        {
            value = parsed == 1;
            return true;
        }

        // Resets value so a failed parse never leaves a partial value behind.
        value = false;
        return false;
    }

    private static bool TryGetProperty(JsonElement payload, string name, out JsonElement element)
    {
        element = default;
        // A params element that is not an object, for example an absent or array value, has no
        // properties to match.
        if (payload.ValueKind != JsonValueKind.Object)
            return false;

        // An exact-case match is tried first; the case-insensitive scan then returns the first
        // matching property in document order.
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

    /// <summary>
    /// Responses are serialized with camelCase options, so anonymous property names keep their
    /// lower-case form on the wire.
    /// </summary>
    private static RpcEnvelope BuildOk(string id, string method, object payload)
        => RpcEnvelopeExtensions.WithParams(
            id,
            type: "response",
            method: method,
            payload: payload,
            options: RpcEnvelopeExtensions.CamelCaseOptions);

    /// <summary>
    /// Errors carry a {code, message} payload under type "error", echoing the request id and
    /// method.
    /// </summary>
    private static RpcEnvelope BuildError(string id, string method, string code, string message)
        => RpcEnvelopeExtensions.WithParams(
            id,
            type: "error",
            method: method,
            payload: new { code, message },
            options: RpcEnvelopeExtensions.CamelCaseOptions);
}
