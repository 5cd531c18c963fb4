/*
 * Builds the ordered list of Media Server base URLs to try, plus the backoff delay between
 * reconnect attempts. FromEnvironment and BuildCandidateBaseUrls both run the same steps:
 * normalize and dedupe forwarder URLs, stable-sort them by route priority, cap the count, then
 * append the cloud origin. Because the cloud origin is appended after the cap, it is never trimmed
 * and the list is never empty. GetReconnectDelay turns a failure count into an exponential,
 * jittered delay bounded by MaxReconnectDelay.
 */
using AlvaTo.Common.Configuration;
using AlvaTo.Common.Media;
using System.Linq;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Media Server 通道配置（按环境注入，禁止硬编码 URL）。
/// </summary>
public sealed class MediaServerChannelOptions
{
    public static readonly Uri DefaultBaseUrl = new(NativeClientEnvironment.Current.MediaServerUrl);
    public const string MediaServerUrlEnvVar = "ALVATO_MEDIA_SERVER_URL";
    public const string LocalForwarderUrlsEnvVar = "ALVATO_MEDIA_SERVER_LOCAL_FORWARDER_URLS";
    public const string WebLocalForwarderUrlsEnvVar = "NEXT_PUBLIC_FOCUSTIME_LOCAL_FORWARDER_URLS";
    public const string WebLocalForwarderUrlEnvVar = "NEXT_PUBLIC_FOCUSTIME_LOCAL_FORWARDER_URL";
    public const string WindowsLocalForwarderExpectedUrlsEnvVar =
        "ALVATO_WINDOWS_LOCAL_FORWARDER_EXPECTED_URLS";
    public const string WindowsLocalForwarderExpectedUrlEnvVar =
        "ALVATO_WINDOWS_LOCAL_FORWARDER_EXPECTED_URL";
    /// <summary>
    /// The cap is applied before the cloud origin is appended, so a full list can hold 129 entries:
    /// 128 forwarders plus the cloud URL.
    /// </summary>
    public const int MaxLocalForwarderCandidateCount = 128;

    /// <summary>
    /// When no candidates were set, this falls back to a one-element list holding BaseUrl, so
    /// callers get at least one URL.
    /// </summary>
    public IReadOnlyList<Uri> BaseUrls =>
        CandidateBaseUrls.Count > 0 ? CandidateBaseUrls : [BaseUrl];

    /// <summary>
    /// Safe local forwarder endpoints are sorted by route priority, the cloud
    /// origin is appended last, and an invalid Media Server URL falls back to
    /// the bundled cloud origin.
    /// </summary>
    public Uri BaseUrl { get; init; } = DefaultBaseUrl;
    public Uri CloudBaseUrl { get; init; } = DefaultBaseUrl;
    public IReadOnlyList<Uri> CandidateBaseUrls { get; init; } = Array.Empty<Uri>();
    public TimeSpan InitialReconnectDelay { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan MaxReconnectDelay { get; init; } = TimeSpan.FromSeconds(30);
    public double ReconnectJitterRatio { get; init; } = 0.25;
    /// <summary>
    /// 已经成功建链时，定期复核更优候选端点的冷却周期。
    /// </summary>
    public TimeSpan PreferredEndpointProbeInterval { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// native-agent / native-windows（发送到云端的 source 字段）。
    /// </summary>
    public string Source { get; init; } = "native-windows";

    public string? GroupId { get; init; }

    public static MediaServerChannelOptions FromEnvironment(
        Func<string, string?>? reader = null)
    {
        reader ??= Environment.GetEnvironmentVariable;
        var cloudBaseUrl = LocalForwarderEndpointPolicy.TryNormalizeBaseUrl(
            reader(MediaServerUrlEnvVar),
            out var configured)
            ? configured
            : DefaultBaseUrl;
        // Variable order sets insertion order, which breaks ties between equal route priorities.
        // AddUnique keeps the first copy of each scheme and authority, so an earlier variable wins
        // a duplicate.
        var candidates = new List<Uri>();
        AddLocalForwarderCandidates(candidates, reader(LocalForwarderUrlsEnvVar));
        AddLocalForwarderCandidates(
            candidates,
            reader(WindowsLocalForwarderExpectedUrlsEnvVar));
        AddLocalForwarderCandidates(
            candidates,
            reader(WindowsLocalForwarderExpectedUrlEnvVar));
        AddLocalForwarderCandidates(candidates, reader(WebLocalForwarderUrlsEnvVar));
        AddLocalForwarderCandidates(candidates, reader(WebLocalForwarderUrlEnvVar));
        SortLocalForwarderCandidates(candidates);
        CapLocalForwarderCandidates(candidates);
        // The cloud origin is added last so that the cap cannot remove it. If a forwarder with the
        // same scheme and authority is already present, that entry stays where sorting put it.
        AddUnique(candidates, cloudBaseUrl);

        // candidates[0] cannot be out of range, because AddUnique above leaves at least the cloud
        // URL or its equal in the list. BaseUrl is therefore the best-priority forwarder, or the
        // cloud URL when no forwarder passed validation.
        return new MediaServerChannelOptions
        {
            BaseUrl = candidates[0],
            CandidateBaseUrls = candidates,
            CloudBaseUrl = cloudBaseUrl
        };
    }

    public IReadOnlyList<Uri> BuildCandidateBaseUrls(
        IEnumerable<string> localForwarderUrls)
    {
        ArgumentNullException.ThrowIfNull(localForwarderUrls);
        var candidates = new List<Uri>();
        AddLocalForwarderCandidates(candidates, localForwarderUrls);
        SortLocalForwarderCandidates(candidates);
        CapLocalForwarderCandidates(candidates);
        // Keep the host-injected cloud base even if an older host did not
        // include it in ALVATO_MEDIA_SERVER_LOCAL_FORWARDER_URLS.
        AddUnique(candidates, CloudBaseUrl);
        return candidates;
    }

    private static void AddLocalForwarderCandidates(
        List<Uri> candidates,
        string? rawUrls)
    {
        if (string.IsNullOrWhiteSpace(rawUrls))
        {
            return;
        }

        AddLocalForwarderCandidates(
            candidates,
            LocalForwarderCandidatePayload.ParseString(rawUrls));
    }

    private static void AddLocalForwarderCandidates(
        List<Uri> candidates,
        IEnumerable<string> rawUrls)
    {
        foreach (var item in rawUrls)
        {
            if (TryNormalizeLocalForwarderBaseUrl(item, out var url))
            {
                AddUnique(candidates, url);
            }
        }
    }

    /// <summary>
    /// A URL is accepted only if it normalizes and passes IsSafeLocalForwarderBaseUrl. On rejection
    /// the out value is reset to DefaultBaseUrl, and the callers here use it only when true is
    /// returned.
    /// </summary>
    internal static bool TryNormalizeLocalForwarderBaseUrl(string? raw, out Uri uri)
    {
        if (LocalForwarderEndpointPolicy.TryNormalizeBaseUrl(raw, out uri)
            && LocalForwarderEndpointPolicy.IsSafeLocalForwarderBaseUrl(uri))
        {
            return true;
        }
        uri = DefaultBaseUrl;
        return false;
    }

    private static void SortLocalForwarderCandidates(List<Uri> candidates)
    {
        // Stable sort by route priority; entries with equal priority keep
        // their original order.
        var sorted = candidates
            .Select((candidate, index) => new
            {
                Candidate = candidate,
                Index = index,
                Priority = LocalForwarderEndpointPolicy.GetRoutePriority(candidate),
            })
            .OrderBy(candidate => candidate.Priority)
            .ThenBy(candidate => candidate.Index)
            .Select(candidate => candidate.Candidate)
            .ToArray();
        // ToArray has already materialized the query, so clearing the list does not empty the
        // sequence being read. Lower priority values end up first.
        candidates.Clear();
        candidates.AddRange(sorted);
    }

    private static void CapLocalForwarderCandidates(List<Uri> candidates)
    {
        if (candidates.Count <= MaxLocalForwarderCandidateCount)
        {
            return;
        }
        // The tail is dropped after sorting, so the entries removed are the ones with the largest
        // priority values. For example, 130 candidates become RemoveRange(128, 2).
        candidates.RemoveRange(
            MaxLocalForwarderCandidateCount,
            candidates.Count - MaxLocalForwarderCandidateCount);
    }

    private static void AddUnique(List<Uri> uris, Uri candidate)
    {
        if (uris.Any(uri => UriComparer.AreEqual(uri, candidate)))
        {
            return;
        }
        uris.Add(candidate);
    }

    private sealed class UriComparer : IEqualityComparer<Uri>
    {
        public static readonly UriComparer Instance = new();

        public static bool AreEqual(Uri left, Uri right) => Instance.Equals(left, right);

        /// <summary>
        /// GetLeftPart(Authority) gives scheme, user info, host and port without path or query, and
        /// the comparison ignores case. A null x yields false through the ?? branch, and a null y
        /// compares unequal.
        /// </summary>
        public bool Equals(Uri? x, Uri? y) =>
            x?.GetLeftPart(UriPartial.Authority)
                .Equals(y?.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)
            ?? false;

        public int GetHashCode(Uri obj) =>
            StringComparer.OrdinalIgnoreCase.GetHashCode(obj.GetLeftPart(UriPartial.Authority));
    }

    /// <summary>
    /// The two-argument overload takes the jitter unit explicitly, so a fixed unit gives a
    /// repeatable delay.
    /// </summary>
    internal TimeSpan GetReconnectDelay(int failedAttempt) =>
        GetReconnectDelay(
            failedAttempt,
            Random.Shared.NextDouble());

    internal TimeSpan GetReconnectDelay(int failedAttempt, double jitterUnit)
    {
        var initialMs = Math.Max(0, InitialReconnectDelay.TotalMilliseconds);
        var maxMs = Math.Max(0, MaxReconnectDelay.TotalMilliseconds);
        var baseMs = initialMs;
        var attempts = Math.Max(0, failedAttempt);
        // The delay doubles once per failed attempt, is capped at maxMs, and the loop stops once
        // the cap is reached, so a huge count does not loop on. With the defaults, attempt 3 gives
        // 1000, 2000, 4000, 8000 ms, and attempt 5 hits 30000 on its fifth doubling. Zero or
        // negative attempts leave the initial delay.
        for (var i = 0; i < attempts; i++)
        {
            baseMs = Math.Min(maxMs, baseMs * 2);
            if (baseMs >= maxMs)
            {
                break;
            }
        }

        // A non-finite ratio disables jitter, and a non-finite unit becomes 0.5, which gives
        // multiplier 1.
        var jitterRatio = double.IsFinite(ReconnectJitterRatio)
            ? Math.Clamp(ReconnectJitterRatio, 0, 1)
            : 0;
        var unit = double.IsFinite(jitterUnit)
            ? Math.Clamp(jitterUnit, 0, 1)
            : 0.5;
        // The unit 0..1 maps to a multiplier from 1 - ratio to 1 + ratio. With ratio 0.25 and a
        // base of 8000 ms, unit 0 gives 6000 ms and unit 1 gives 10000 ms.
        var jitterMultiplier = 1 + (unit * 2 - 1) * jitterRatio;
        // Capping again after jitter means a delay already at the maximum can only jitter
        // downward: 30000 × 1.25 becomes 30000, while 30000 × 0.75 stays 22500.
        var jittered = Math.Min(maxMs, baseMs * jitterMultiplier);
        return TimeSpan.FromMilliseconds(Math.Max(0, jittered));
    }
}
