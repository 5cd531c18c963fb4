using System.Collections.Immutable;

namespace AlvaTo.Service.Guards;

/// <summary>
/// 프로세스 행위(터미네이트 vs 방치)를 결정하는 순수 함수. 본 함수는 <em>행동만</em> 반환.
///
/// <para>v3.0 계약 — PolicyMode 분리:
/// <list type="bullet">
///   <item>
///     <term>FocusTime (frozen FocusSet)</term>
///     <description>blockedSet 항목 매칭 시 <see cref="KillOutcome.Terminate"/>.</description>
///   </item>
///   <item>
///     <term>Proctoring (frozen AllowedSet)</term>
///     <description>allowedSet 비어있지 않고 항목 매칭 시 <see cref="KillOutcome.Ignore"/>, 그렇지 않으면
///     <see cref="KillOutcome.Terminate"/>. System-critical 화이트리스트는 동일하게 <see cref="KillOutcome.Ignore"/>.</description>
///   </item>
///   <item>
///     <term>Idle</term>
///     <description>무조건 <see cref="KillOutcome.Ignore"/>.</description>
///   </item>
/// </list>
/// </para>
///
/// <para>v2.x ABI 보존: <see cref="Decide(string, bool, IReadOnlyCollection{string})"/> 의 strict↔focus,
/// non-strict↔idle 매핑은 변경 금지.</para>
/// </summary>
public static class ProcessKillDecision
{
    /// <summary>
    /// 시스템 안전 프로세스 화이트리스트. FocusTime/Proctoring 모드 모두에서 본 집합은 절대 차단·종료되지 않는다.
    /// 워치독/UI 등 핵심 프로세스 보호.
    /// </summary>
    public static readonly ImmutableHashSet<string> SystemCritical = ImmutableHashSet.Create(
        StringComparer.OrdinalIgnoreCase,
        "system",
        "secure system",
        "registry",
        "memory compression",
        "idle",
        // Defender / 보안 제품군
        "msmpeng.exe",
        "mpdefendercoreservice.exe",
        "nissrv.exe",
        "securityhealthservice.exe",
        "smartscreen.exe",
        // OS 핵심
        "explorer.exe",          // 작업표시줄/시작 메뉴
        "dwm.exe",               // 창 합성
        "winlogon.exe",          // 로그온
        "csrss.exe",             // 클라이언트-서버 런타임
        "wininit.exe",           // 윈도우 초기화
        "services.exe",          // 서비스 컨트롤 매니저
        "lsass.exe",             // 보안 에이전트 (LSA)
        "smss.exe",              // 세션 관리자
        "svchost.exe",           // 서비스 호스트
        "runtimebroker.exe",     // UWP/Store 앱 브로커
        "sihost.exe",            // Shell Infrastructure Host
        "fontdrvhost.exe",       // 폰트 드라이버 호스트
        "conhost.exe",           // 콘솔 호스트
        "taskhostw.exe",         // 작업 스케줄러
        "ctfmon.exe",            // TextServices 프레임워크 (IME)
        "textinputhost.exe",     // 터치 키보드/한글 IME
        "spoolsv.exe",           // 프린트 스풀러
        "searchhost.exe",        // 윈도우 검색
        "startmenuexperiencehost.exe", // 시작 메뉴
        "shellexperiencehost.exe",
        "msedgewebview2.exe",    // webview2 컨테이너
        // 자기 자신
        "alvato.service.exe",
        "alvato.screenshare.worker.exe",
        "alvato.watchdog.exe",
        "alvato.student.ui.exe");

    /// <summary>
    /// v3.0 계약 — PolicyMode 분리.
    /// </summary>
    /// <param name="processName">프로세스 이름 (확장자 포함/미포함 모두 허용).</param>
    /// <param name="mode">v3.0 PolicyMode (Idle / FocusTime / Proctoring).</param>
    /// <param name="blockedSet">FocusTime 모드에서 매칭 시 Terminate. Idle/Proctoring 모드에서는 무시됨.</param>
    /// <param name="allowedSet">Proctoring 모드에서 매칭 시 Ignore (그 외엔 Terminate). FocusTime/Idle 모드에서는 무시됨.</param>
    public static KillOutcome Decide(
        string processName,
        AlvaTo.Service.Policy.PolicyMode mode,
        IReadOnlyCollection<string> blockedSet,
        IReadOnlyCollection<string> allowedSet)
    {
        // Mode values not listed here fall through to Ignore, so a new PolicyMode terminates
        // nothing until it gets its own arm.
        return mode switch
        {
            AlvaTo.Service.Policy.PolicyMode.Idle => KillOutcome.Ignore,
            AlvaTo.Service.Policy.PolicyMode.FocusTime => DecideFocusTime(processName, blockedSet),
            AlvaTo.Service.Policy.PolicyMode.Proctoring => DecideProctoring(processName, allowedSet),
            _ => KillOutcome.Ignore,
        };
    }

    /// <summary>
    /// FocusTime 모드(frozen FocusSet). blockedSet 매칭 시 <see cref="KillOutcome.Terminate"/>.
    /// </summary>
    public static KillOutcome DecideFocusTime(
        string processName,
        IReadOnlyCollection<string> blockedSet)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(processName);
        ArgumentNullException.ThrowIfNull(blockedSet);

        // With an empty blocked set no name is ever terminated. processName is still validated
        // above, so a blank name throws even then.
        if (blockedSet.Count == 0)
        {
            return KillOutcome.Ignore;
        }

        var normalised = Normalise(processName);
        // The critical check runs before the blocked-set match, so a critical name placed in
        // blockedSet is still spared. For example, "C:\Windows\explorer.exe" reduces to "explorer"
        // and returns Ignore.
        if (SystemCriticalContains(normalised))
        {
            return KillOutcome.Ignore;
        }

        foreach (var entry in blockedSet)
        {
            // Both sides go through the same normaliser, so "Notepad.EXE", "notepad" and a full
            // path all reduce to "notepad", and an ordinal compare is enough.
            if (string.Equals(
                Normalise(entry),
                normalised,
                StringComparison.Ordinal))
            {
                return KillOutcome.Terminate;
            }
        }

        return KillOutcome.Ignore;
    }

    /// <summary>
    /// Proctoring 모드(frozen AllowedSet). allowedSet 비어있지 않고 항목 매칭 시 Ignore,
    /// 그렇지 않으면 Terminate. System-critical 화이트리스트는 동일하게 Ignore.
    /// </summary>
    public static KillOutcome DecideProctoring(
        string processName,
        IReadOnlyCollection<string> allowedSet)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(processName);
        ArgumentNullException.ThrowIfNull(allowedSet);

        // This check comes first, so an empty allowed set gives Ignore for every name. A non-empty
        // set instead terminates every unlisted, non-critical name.
        if (allowedSet.Count == 0)
        {
            // Empty AllowedSet → fail-open.
            return KillOutcome.Ignore;
        }

        var normalised = Normalise(processName);
        if (SystemCriticalContains(normalised))
        {
            return KillOutcome.Ignore;
        }

        // A process is spared here only by an exact key match. A prefix or a partial name never
        // matches.
        foreach (var entry in allowedSet)
        {
            if (string.Equals(
                Normalise(entry),
                normalised,
                StringComparison.Ordinal))
            {
                return KillOutcome.Ignore;
            }
        }

        // Every name that is neither critical nor allowed ends here.
        return KillOutcome.Terminate;
    }

    /// <summary>
    /// v2.x ABI 보존.
    /// 의미: <paramref name="strictMode"/>=true → FocusTime, false → Idle(Ignore).
    /// v3.0에서 blockedSet/allowedSet 분리 계약은 위 <see cref="Decide(string, AlvaTo.Service.Policy.PolicyMode, IReadOnlyCollection{string}, IReadOnlyCollection{string})"/>
    /// 오버로드로 확장됨.
    /// </summary>
    public static KillOutcome Decide(
        string processName,
        bool strictMode,
        IReadOnlyCollection<string> blockedSet)
    {
        // false maps to Idle and true maps to FocusTime. Callers of the two-argument overload rely
        // on this mapping.
        if (!strictMode)
        {
            return KillOutcome.Ignore;
        }
        return DecideFocusTime(processName, blockedSet);
    }

    /// <summary>
    /// The set holds raw entries, some with ".exe" ("explorer.exe") and some without ("system"). So
    /// each entry is normalised and scanned, instead of using the set's Contains on the key.
    /// </summary>
    private static bool SystemCriticalContains(string normalisedBasenameNoExt)
    {
        foreach (var entry in SystemCritical)
        {
            if (string.Equals(
                Normalise(entry),
                normalisedBasenameNoExt,
                StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    private static string Normalise(string raw)
    {
        return ProcessNameNormalizer.NormalizeForDecisionKey(raw);
    }
}
