/*
 * Decides whether a WebView2 navigation may proceed during proctoring, and reports navigations it
 * blocks over the IPC pipe. IPC envelopes enter through HandleIpcEvent, which switches the
 * proctoring gate on mode events and either applies web-control payloads or parks them by session
 * id. A parked payload is applied later, when a mode event activates its session.
 * ApplyControlEvent turns a payload into a mode, a pinned URL, domain sets and URL patterns, and
 * DecideNavigation reads that state to return an allow or block record with an optional redirect.
 * The caller cancels blocked navigations and may pass the decision to the reporter, which sends a
 * redacted summary of the target.
 */
using System.Collections.Immutable;
using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Common.Text;

namespace AlvaTo.Student.UI.Bridge;

/// <summary>
/// WebView2 导航白/黑名单策略。
/// <para>纯 C#，<b>零 WebView2 引用</b>——控件事件回调把目标 <see cref="Uri"/> 喂进来，本类返回“放行 / 阻断 + 兜底跳转 +
/// 原因”决议，由调用方负责执行。</para>
///
/// <para>Allowlist（mode=Allowlist）：阻断规则优先；命中 pinnedUrl 同源或 allowedDomains 放行，其余阻断。</para>
///
/// <para>Blocklist（mode=Blocklist）：<c>blockedDomains</c> ∪ <c>blockedUrlPatterns</c> 阻断，
/// <c>allowedDomains</c> 中的受信域名优先于阻断规则。</para>
///
/// <para>IsProctoringActive 为 false 时 DecideNavigation 直接返回 Allow（签入恢复期间除外）。</para>
/// </summary>
internal sealed class ProctoringWebNavigationPolicy
{
    /// <summary>
    /// Kept only when the URI is absolute HTTPS, has no user info and has a positive port.
    /// Otherwise it stays null, and check-in recovery then blocks every navigation.
    /// </summary>
    private readonly Uri? _configuredStudentSource;

    /// <summary>
    /// While true, DecideNavigation skips the proctoring gate and all control rules, and admits
    /// only the configured source's host and port over HTTPS. The flag is reset whenever proctoring
    /// is switched off.
    /// </summary>
    private bool _checkinRecovery;
    private ProctoringWebNavigationMode _mode = ProctoringWebNavigationMode.Allowlist;
    private bool _blockAllWeb;
    /// <summary>
    /// Set only in Allowlist mode with a pinned URL. When set, DecideAllowlist requires the target
    /// to match the pinned URL's path, query and fragment exactly.
    /// </summary>
    private bool _requiresExactPinnedUrl;
    private bool _hasExplicitAllowlist;
    /// <summary>
    /// False from activation until a control payload is applied. While false, every HTTP(S)
    /// navigation under active proctoring is blocked as control_pending.
    /// </summary>
    private bool _hasControlForActiveSession;
    private string? _currentSessionId;
    /// <summary>
    /// Holds a control payload that arrived while proctoring was inactive or for another session. A
    /// matching mode event later applies it or discards it.
    /// </summary>
    private string? _pendingControlSessionId;
    private JsonElement? _pendingControlPayload;

    /// <summary>监考活跃门控：为 false 时导航一律放行。</summary>
    public bool IsProctoringActive { get; private set; }

    /// <summary>
    /// 后端下发的考试终点。Allowlist 模式下放行其同源导航（要求精确匹配时仅放行完全相同的 URL）；
    /// 阻断时作为兜底跳转目标（自身未被阻断时）。
    /// </summary>
    public Uri? PinnedUrl { get; private set; }

    /// <summary>
    /// 受信域名：Allowlist 模式下为白名单（含 urlDomains），Blocklist 模式下豁免阻断。
    /// </summary>
    private ImmutableHashSet<string> _allowedDomains = ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 已禁止域名（Blocklist 模式下含 urlDomains）。
    /// </summary>
    private ImmutableHashSet<string> _blockedDomains = ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);

    /// <summary>已禁止 URL 特征。</summary>
    private ImmutableArray<ProctoringUrlPattern> _blockedUrlPatterns = ImmutableArray<ProctoringUrlPattern>.Empty;

    /// <param name="configuredStudentSource">当前签入进程的唯一可信后端站点来源；为空时不启用恢复白名单。</param>
    public ProctoringWebNavigationPolicy(Uri? configuredStudentSource = null)
    {
        if (configuredStudentSource?.IsAbsoluteUri == true
            && configuredStudentSource.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(configuredStudentSource.UserInfo)
            && configuredStudentSource.Port > 0)
        {
            _configuredStudentSource = configuredStudentSource;
        }
    }

    /// <summary>
    /// 只允许同一签入请求中的当前后端域名，避免自承载页面借恢复标志绕过运行策略。
    /// </summary>
    public void SetCheckinRecovery(bool recovering) => _checkinRecovery = recovering;

    /// <summary>
    /// 退出监考，并清除当前会话的控制策略与待应用的控制载荷。
    /// </summary>
    public void Release()
    {
        SetProctoringActive(false);
        ClearPendingControl();
    }

    /// <summary>
    /// 连接替换：与 Release 相同，但保留签入恢复标志。
    /// </summary>
    public void ReplaceConnection()
    {
        // Release ends in SetProctoringActive(false), which clears the recovery flag, so the flag
        // is saved here and restored afterwards.
        var checkinRecovery = _checkinRecovery;
        Release();
        _checkinRecovery = checkinRecovery;
    }

    /// <summary>
    /// 学生端范围内的监考活跃开关：false 时退出监考流程。
    /// </summary>
    public void SetProctoringActive(bool active)
    {
        // True only on a false-to-true transition. A repeated SetProctoringActive(true) therefore
        // keeps the current rules and session id.
        var activating = active && !IsProctoringActive;
        IsProctoringActive = active;
        if (!active)
        {
            // Turning proctoring off also ends recovery and drops all rules, so the next
            // activation starts in the control_pending state.
            _checkinRecovery = false;
            ClearControl();
            _currentSessionId = null;
            return;
        }

        if (activating)
        {
            // A fresh activation discards rules left from any earlier session, so navigation stays
            // blocked until a new payload arrives.
            ClearControl();
            _currentSessionId = null;
            IsProctoringActive = true;
        }
    }

    /// <summary>
    /// 统一处理 proctoring.web-control.changed（控制载荷）、mode.changed（切监考门控）
    /// 与 policy.updated（按 payload 内 mode 切监考门控）。
    /// </summary>
    public void HandleIpcEvent(RpcEnvelope envelope)
    {
        // Envelopes with any other method are ignored.
        if (envelope.Method == "proctoring.web-control.changed")
        {
            ApplyControlEventIfCurrent(envelope.Params);
            return;
        }
        if (envelope.Method == "mode.changed")
        {
            ApplyModeEvent(envelope.Params);
            return;
        }
        if (envelope.Method == "policy.updated")
        {
            // The gate changes only when mode is present as a string. A missing or non-string mode
            // leaves the state unchanged.
            var modeRaw = TryGetString(envelope.Params, "mode");
            if (modeRaw is not null)
            {
                SetProctoringActive(IsProctoringMode(modeRaw));
            }
        }
    }

    private void ApplyModeEvent(JsonElement payload)
    {
        var active = IsProctoringMode(TryGetString(payload, "newMode"));
        var sessionId = NormalizeSessionId(TryGetString(payload, "sessionId"));
        // If the event names a different session while proctoring is already active, the old rules
        // are dropped here. SetProctoringActive would not clear them, because this is not a fresh
        // activation.
        if (active && IsProctoringActive && sessionId is not null && _currentSessionId is not null &&
            !string.Equals(sessionId, _currentSessionId, StringComparison.OrdinalIgnoreCase))
        {
            ClearControl();
        }

        SetProctoringActive(active);
        // The session id is taken from the event even when it is null, and a null id lets the next
        // control payload adopt its own id.
        _currentSessionId = active ? sessionId : null;

        if (!active)
        {
            // On deactivation, a parked payload is discarded only when it belongs to the session
            // being ended.
            if (sessionId is not null &&
                string.Equals(sessionId, _pendingControlSessionId, StringComparison.OrdinalIgnoreCase))
            {
                ClearPendingControl();
            }
            return;
        }

        // Example: control for "S1" arrives while inactive and is parked. Then mode.changed
        // arrives with newMode "proctoring" and sessionId " S1 ", which normalizes to "S1" and
        // matches, so the parked payload is applied. An event without a sessionId also applies the
        // parked payload and adopts its session id.
        if (_pendingControlPayload is { } pending &&
            (sessionId is null ||
             string.Equals(sessionId, _pendingControlSessionId, StringComparison.OrdinalIgnoreCase)))
        {
            _currentSessionId ??= _pendingControlSessionId;
            ApplyControlEvent(pending);
            ClearPendingControl();
        }
        else if (sessionId is not null)
        {
            ClearPendingControl();
        }
    }

    private void ApplyControlEventIfCurrent(JsonElement payload)
    {
        var sessionId = NormalizeSessionId(TryGetString(payload, "sessionId"));
        // A payload is applied immediately only when proctoring is active and no session is known
        // or the ids match. Any other payload is parked if it carries a session id and dropped if
        // it does not.
        if (!IsProctoringActive || (_currentSessionId is not null &&
                                    !string.Equals(_currentSessionId, sessionId, StringComparison.OrdinalIgnoreCase)))
        {
            if (sessionId is not null)
            {
                _pendingControlSessionId = sessionId;
                // Cloning keeps the element usable after the envelope's JSON document is disposed.
                _pendingControlPayload = payload.Clone();
            }
            return;
        }

        // When no session is known yet, the first applied payload supplies the current session id.
        _currentSessionId ??= sessionId;
        ApplyControlEvent(payload);
    }

    private void ClearPendingControl()
    {
        _pendingControlSessionId = null;
        _pendingControlPayload = null;
    }

    /// <summary>
    /// Blank ids become null and other ids are trimmed, so " S1 " and "S1" compare equal.
    /// </summary>
    private static string? NormalizeSessionId(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// 应用控制载荷：解析模式、终点与域名 / URL 规则。
    /// </summary>
    public void ApplyControlEvent(JsonElement payload)
    {
        var parsed = ProctoringWebNavigationControlPayloadPolicy.Resolve(payload);
        _hasControlForActiveSession = true;
        _blockAllWeb = parsed.BlockAllWeb;
        var effectiveMode = ParseMode(parsed.Mode);
        // BlockAllWeb forces Allowlist mode whatever mode the payload asks for.
        _mode = _blockAllWeb ? ProctoringWebNavigationMode.Allowlist : effectiveMode;
        PinnedUrl = parsed.PinnedUrl;

        // Allowlist 时 urlDomains 折进 allowedDomains；Blocklist 时折进 blockedDomains。
        var urlDomains = parsed.UrlDomains;
        // Example: Allowlist with allowedDomains [a.com] and urlDomains [b.com] gives the allowed
        // set {a.com, b.com}. In Blocklist mode, b.com goes into the blocked set instead.
        var allowedDomains = parsed.AllowedDomains
            .Concat(_mode == ProctoringWebNavigationMode.Allowlist ? urlDomains : Array.Empty<string>())
            .ToArray();
        _hasExplicitAllowlist = allowedDomains.Length != 0;
        // An explicit requireExact value from the payload wins. Without one, an exact match is
        // required only when no allowed domains exist.
        _requiresExactPinnedUrl = _mode == ProctoringWebNavigationMode.Allowlist
                                  && PinnedUrl is not null
                                  && (parsed.RequireExactPinnedUrl ?? !_hasExplicitAllowlist);
        _allowedDomains = allowedDomains.ToImmutableHashSet(StringComparer.OrdinalIgnoreCase);

        _blockedDomains = parsed.BlockedDomains
            .Concat(_mode == ProctoringWebNavigationMode.Blocklist ? urlDomains : Array.Empty<string>())
            .ToImmutableHashSet(StringComparer.OrdinalIgnoreCase);

        _blockedUrlPatterns = parsed.BlockedUrlPatterns
            .Select(ProctoringUrlPattern.Parse)
            .OfType<ProctoringUrlPattern>() // 跳过无法解析的规则
            .ToImmutableArray();
    }

    /// <summary>
    /// 导航决策入口：签入恢复期间只放行已配置的后端源；非监考时放行；其余按 Allowlist / Blocklist 判决。
    /// </summary>
    public ProctoringNavigationDecision DecideNavigation(Uri target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // Recovery is checked before the gate, so it restricts navigation even while proctoring is
        // inactive.
        if (_checkinRecovery)
        {
            // Hosts are compared by IdnHost, so Unicode and punycode forms of the same host are
            // equal. On a miss, the redirect is the configured source, which may be null.
            var sameConfiguredOrigin = _configuredStudentSource is not null
                && target.IsAbsoluteUri
                && target.Scheme == Uri.UriSchemeHttps
                && string.IsNullOrEmpty(target.UserInfo)
                && target.IdnHost.Equals(_configuredStudentSource.IdnHost, StringComparison.OrdinalIgnoreCase)
                && target.Port == _configuredStudentSource.Port;
            return sameConfiguredOrigin
                ? ProctoringNavigationDecision.Allow()
                : ProctoringNavigationDecision.Block("checkin_recovery", _configuredStudentSource);
        }

        if (!IsProctoringActive)
        {
            return ProctoringNavigationDecision.Allow();
        }

        // The scheme check comes before the control_pending check, so non-web targets are rejected
        // even before any control payload arrives.
        if (!IsHttpOrHttps(target))
        {
            // about:blank / data: / file: / javascript: 等非 HTTP/HTTPS 地址一律阻断。
            return ProctoringNavigationDecision.Block("unsafe_scheme", GetRedirectTarget());
        }

        if (!_hasControlForActiveSession)
        {
            // Blocked with no redirect.
            return ProctoringNavigationDecision.Block("control_pending", null);
        }

        return _mode switch
        {
            ProctoringWebNavigationMode.Blocklist => DecideBlocklist(target),
            _ => DecideAllowlist(target)
        };
    }

    /// <summary>
    /// The checks run in a fixed order: blocking rules, exact pinned match, pinned origin, the
    /// empty-list default, and finally the allowed domains.
    /// </summary>
    private ProctoringNavigationDecision DecideAllowlist(Uri target)
    {
        // 阻断规则优先于白名单（仅限与受信域同级或更具体的规则）。
        if (IsBlockedInAllowlist(target))
        {
            return ProctoringNavigationDecision.Block("blocklist_hit", GetRedirectTarget());
        }

        if (_requiresExactPinnedUrl && PinnedUrl is not null)
        {
            if (IsSamePinnedNavigation(target, PinnedUrl))
            {
                return ProctoringNavigationDecision.Allow();
            }
            if (!_hasExplicitAllowlist || IsSamePinnedAuthority(target, PinnedUrl))
            {
                return ProctoringNavigationDecision.Block("pinned_url_miss", GetRedirectTarget());
            }
        }

        // Any path on the pinned scheme, host and port is allowed here.
        if (PinnedUrl is not null && IsSamePinnedAuthority(target, PinnedUrl))
        {
            return ProctoringNavigationDecision.Allow();
        }

        // 既无 pinnedUrl 也无 allowedDomains 时默认放行，除非要求阻断全部网页。
        if (PinnedUrl is null && _allowedDomains.Count == 0)
        {
            if (_blockAllWeb)
            {
                return ProctoringNavigationDecision.Block("block_all_web", null);
            }
            return ProctoringNavigationDecision.Allow();
        }

        // 其余导航须命中 allowedDomains。
        if (!MatchesAnyDomain(target, _allowedDomains))
        {
            return ProctoringNavigationDecision.Block("allowlist_miss", GetRedirectTarget());
        }

        return ProctoringNavigationDecision.Allow();
    }

    private static bool IsSamePinnedNavigation(Uri target, Uri pinned)
        => string.Equals(target.Scheme, pinned.Scheme, StringComparison.OrdinalIgnoreCase)
           && string.Equals(target.Host, pinned.Host, StringComparison.OrdinalIgnoreCase)
           && target.Port == pinned.Port
           && string.Equals(target.AbsolutePath, pinned.AbsolutePath, StringComparison.Ordinal)
           && string.Equals(target.Query, pinned.Query, StringComparison.Ordinal)
           && string.Equals(target.Fragment, pinned.Fragment, StringComparison.Ordinal);

    private static bool IsSamePinnedAuthority(Uri target, Uri pinned)
        => string.Equals(target.Scheme, pinned.Scheme, StringComparison.OrdinalIgnoreCase)
           && string.Equals(target.Host, pinned.Host, StringComparison.OrdinalIgnoreCase)
           && target.Port == pinned.Port;

    /// <summary>
    /// In Blocklist mode, anything not blocked is allowed, including hosts that are in neither set.
    /// </summary>
    private ProctoringNavigationDecision DecideBlocklist(Uri target)
    {
        // 受信域名优先于阻断规则，避免跳回受信页面后再被拦截而死循环。
        if (MatchesAnyDomain(target, _allowedDomains))
        {
            return ProctoringNavigationDecision.Allow();
        }
        if (!IsBlocked(target))
        {
            return ProctoringNavigationDecision.Allow();
        }

        return ProctoringNavigationDecision.Block("blocklist_hit", GetRedirectTarget());
    }

    /// <summary>
    /// 兜底跳转目标：只能是 PinnedUrl，且 PinnedUrl 自身未被阻断；否则返回 null（只取消、不跳转），
    /// 以免跳回后再被拦截而死循环。
    /// </summary>
    private Uri? GetRedirectTarget()
    {
        if (PinnedUrl is null)
        {
            return null;
        }
        // The pinned URL is tested against the same rules the current mode uses, so a redirect
        // never targets a URL that would itself be blocked.
        var pinnedBlocked = _mode switch
        {
            ProctoringWebNavigationMode.Allowlist => IsBlockedInAllowlist(PinnedUrl),
            _ =>
                // Blocklist 模式下受信域名优先于阻断规则。
                IsBlocked(PinnedUrl) && !MatchesAnyDomain(PinnedUrl, _allowedDomains)
        };
        return pinnedBlocked ? null : PinnedUrl;
    }

    private void ClearControl()
    {
        PinnedUrl = null;
        _mode = ProctoringWebNavigationMode.Allowlist;
        _blockAllWeb = false;
        _requiresExactPinnedUrl = false;
        _hasExplicitAllowlist = false;
        _hasControlForActiveSession = false;
        _allowedDomains = ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);
        _blockedDomains = ImmutableHashSet<string>.Empty.WithComparer(StringComparer.OrdinalIgnoreCase);
        _blockedUrlPatterns = ImmutableArray<ProctoringUrlPattern>.Empty;
    }

    private bool IsBlocked(Uri target) =>
        MatchesAnyDomain(target, _blockedDomains)
        || _blockedUrlPatterns.Any(pattern => pattern.Matches(target));

    /// <summary>
    /// Allowlist 判决中的阻断子集。规则即使落在 allowedDomains 站点内也必须生效，
    /// 但只有与受信站点同级或更具体的规则可以否决它。
    /// </summary>
    private bool IsBlockedInAllowlist(Uri target)
    {
        // When normalization yields no host, nothing counts as blocked here.
        var host = NormalizeDomain(target.Host);
        if (host is null)
        {
            return false;
        }

        // The specificity is the length of the longest allowed domain that matches the host.
        // Example: with allowed "school.edu", a blocked "edu" (length 3 < 10) is ignored, but a
        // blocked "mail.school.edu" (length 15) applies. When no allowed domain matches, the
        // specificity stays 0 and every rule counts.
        var allowedSpecificity = 0;
        foreach (var allowed in _allowedDomains)
        {
            if (DomainMatches(host, allowed))
            {
                allowedSpecificity = Math.Max(allowedSpecificity, allowed.Length);
            }
        }

        return _blockedDomains.Any(blocked =>
                   blocked.Length >= allowedSpecificity && DomainMatches(host, blocked))
               || _blockedUrlPatterns.Any(pattern =>
                   pattern.Host.Length >= allowedSpecificity && pattern.Matches(target));
    }

    private static bool IsProctoringMode(string? mode)
        => string.Equals(mode, "Proctoring", StringComparison.OrdinalIgnoreCase)
           || string.Equals(mode, "proctoring", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// payload["mode"] 解析为 <see cref="ProctoringWebNavigationMode"/>："blocklist" / "blacklist"（大小写任意）= Blocklist，
    /// 其余（含缺省）= Allowlist。
    /// </summary>
    private static ProctoringWebNavigationMode ParseMode(string? mode)
        => string.Equals(mode, "blocklist", StringComparison.OrdinalIgnoreCase)
           || string.Equals(mode, "blacklist", StringComparison.OrdinalIgnoreCase)
           ? ProctoringWebNavigationMode.Blocklist
           : ProctoringWebNavigationMode.Allowlist;

    // 只有 HTTP/HTTPS 进入名单判决。
    private static bool IsHttpOrHttps(Uri uri) => ProctoringUriPrivacy.IsHttpOrHttps(uri);

    /// <summary>
    /// 把 target 的 Host 与集合逐项匹配：裸域自身或其子域（`google.com` 不匹配 `mygoogle.com`，
    /// 核心规则 `host==domain || host.endsWith("." + domain)`）。
    /// </summary>
    private static bool MatchesAnyDomain(Uri target, IEnumerable<string> domains) =>
        MatchesAnyDomain(NormalizeDomain(target.Host), domains);

    /// <summary>
    /// A null or blank host never matches any domain.
    /// </summary>
    private static bool MatchesAnyDomain(string? host, IEnumerable<string> domains)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }
        return domains.Any(domain => DomainMatches(host, domain));
    }

    private static bool DomainMatches(string host, string domain) =>
        string.Equals(host, domain, StringComparison.OrdinalIgnoreCase) ||
        (host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));

    private static string? NormalizeDomain(string? raw) => UrlPolicyDomainNormalizer.Normalize(raw);

    /// <summary>
    /// 读取 JsonElement 顶层对象的字符串属性：属性名先精确匹配，再按
    /// <see cref="StringComparison.OrdinalIgnoreCase"/> 匹配。
    /// </summary>
    private static string? TryGetString(JsonElement payload, string property)
    {
        if (!TryGetProperty(payload, property, out var value))
        {
            return null;
        }
        // A property whose value is not a JSON string yields null.
        return value.ValueKind != JsonValueKind.String ? null : value.GetString();
    }
    private static bool TryGetProperty(JsonElement payload, string property, out JsonElement value)
    {
        // For a non-object payload, such as an empty or array Params, no property is found.
        if (payload.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }
        // The exact name is tried first, and the case-insensitive scan runs only when that fails.
        if (payload.TryGetProperty(property, out value))
        {
            return true;
        }
        // 忽略大小写回退匹配
        foreach (var entry in payload.EnumerateObject())
        {
            if (string.Equals(entry.Name, property, StringComparison.OrdinalIgnoreCase))
            {
                value = entry.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// WebView2 导航白/黑名单策略当前工作模式：缺省为 Allowlist，控制载荷 mode 为 blocklist 时切换到 Blocklist。
    /// </summary>
    private enum ProctoringWebNavigationMode
    {
        /// <summary>
        /// Allowlist is the zero value, so a default-initialized mode is Allowlist.
        /// </summary>
        Allowlist,
        /// <summary>Blocklist 模式。</summary>
        Blocklist
    }
}

/// <summary>
/// 导航入口决议：<br/>
/// • <see cref="Allowed"/>=true → 放行；<br/>
/// • <see cref="Allowed"/>=false → 阻断（调用方执行 Cancel，并在 RedirectTo 非空时兜底跳转）。
/// </summary>
internal sealed record ProctoringNavigationDecision(bool Allowed, Uri? RedirectTo, string Reason)
{
    /// <summary>
    /// Every allow decision carries the reason "allowed" and no redirect.
    /// </summary>
    public static ProctoringNavigationDecision Allow() => new(true, null, "allowed");
    public static ProctoringNavigationDecision Block(string reason, Uri? redirectTo) => new(false, redirectTo, reason);
}

/// <summary>
/// Sends a proctoring.webNavigationBlocked notification for a blocked decision, built from a
/// summary of the target and redirect rather than the full URIs.
/// </summary>
internal sealed class ProctoringWebNavigationViolationReporter : IProctoringWebNavigationViolationReporter
{
    private const int OperatorFacingTextMaxLength = 120;

    private readonly IPipeClient _pipeClient;
    private readonly Serilog.ILogger _logger;

    public ProctoringWebNavigationViolationReporter(IPipeClient pipeClient, Serilog.ILogger logger)
    {
        _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
        _logger = logger?.ForContext<ProctoringWebNavigationViolationReporter>() ??
                  throw new ArgumentNullException(nameof(logger));
    }

    public async Task ReportBlockedNavigationAsync(Uri target, ProctoringNavigationDecision decision, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(decision);
        // Allowed decisions and a disconnected pipe produce neither a notification nor a log
        // entry.
        if (decision.Allowed || !_pipeClient.IsConnected)
        {
            return;
        }

        var targetSummary = SafeUriSummary.From(target);
        var redirectSummary = decision.RedirectTo is null ? null : SafeUriSummary.From(decision.RedirectTo);
        try
        {
            await _pipeClient.SendNotifyAsync(
                "proctoring.webNavigationBlocked",
                new
                {
                    reason = decision.Reason,
                    targetScheme = targetSummary.Scheme,
                    targetHost = targetSummary.Host,
                    targetOrigin = targetSummary.Origin,
                    targetPath = targetSummary.Path,
                    redirectOrigin = redirectSummary?.Origin,
                    redirectPath = redirectSummary?.Path
                },
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex,
                "Failed to report blocked proctoring navigation reason={Reason} targetHost={TargetHost}",
                decision.Reason,
                targetSummary.Host);
        }
    }

    private sealed record SafeUriSummary(string? Scheme, string? Host, string? Origin, string? Path)
    {
        public static SafeUriSummary From(Uri uri)
        {
            var isWeb = ProctoringUriPrivacy.IsHttpOrHttps(uri);
            // Host, origin and path are filled only for HTTP(S) URIs, so other schemes report only
            // the scheme.
            var host = isWeb && !string.IsNullOrWhiteSpace(uri.Host) ? uri.Host : null;
            var origin = host is null ? null : ProctoringUriPrivacy.OriginWithoutUserInfo(uri);
            var path = isWeb ? NormalizePath(uri.AbsolutePath) : null;
            return new SafeUriSummary(uri.Scheme, host, origin, path);
        }

        private static string NormalizePath(string? path)
        {
            // An empty or root path is reported as "/". Any other path is redacted and then
            // compacted to at most 120 characters.
            return string.IsNullOrWhiteSpace(path) || string.Equals(path, "/", StringComparison.Ordinal)
                ? "/"
                : CompactText.Normalize(
                    UrlPathTelemetryRedactor.RedactSensitiveSegments(path),
                    OperatorFacingTextMaxLength);
        }
    }
}
