namespace AlvaTo.Student.UI.Tray;

/// <summary>
/// 학생 우클릭 "종료" 좁은 우회 게이트.
///
/// <list type="bullet">
///   <item>default 차단 — <see cref="MarkEscapeValidated"/> 로 승인된 경우에만 우회.</item>
///   <item>메모리 only — 프로세스 재시작 시 항상 차단 복귀 (안전 기본값).</item>
///   <item>개발자 스위치 유지 — `ALVATO_DEV_EXIT=1` (단일 정확 매칭만).</item>
/// </list>
///
/// <para><see cref="ClearEscape"/> 로 게이트를 다시 잠근다.</para>
/// </summary>
public sealed class ExitProtection
{
    private const string EnvVarName = "ALVATO_DEV_EXIT";

    private readonly IEnvironmentProbe _env;
    /// <summary>
    /// Held only in memory, so every new process starts with exit blocked.
    /// </summary>
    private bool _escapeValidated;

    public ExitProtection(IEnvironmentProbe? env = null)
    {
        _env = env ?? new ProcessEnvironmentProbe();
    }

    /// <summary>
    /// 우회를 유효화 — <see cref="ClearEscape"/> 가 호출되기 전까지 허용.
    /// </summary>
    public void MarkEscapeValidated() => _escapeValidated = true;

    /// <summary>
    /// 우회 승인을 무효화한다.
    /// </summary>
    public void ClearEscape() => _escapeValidated = false;

    /// <summary>
    /// 현재 종료가 허용되는지 — 승인되었거나 개발자 스위치가 켜졌을 때만 true.
    /// </summary>
    public bool IsExitAllowed
    {
        get
        {
            // Approval is checked first, so the environment is read only while exit is not yet
            // approved.
            if (_escapeValidated)
            {
                return true;
            }

            // token 단위 exact 매칭: value 는 "1" 단일 문자.
            string? val = _env.Read(EnvVarName);
            // Ordinal exact match: "true", " 1" or "01" do not enable the switch, and an unset
            // variable gives null and false.
            return string.Equals(val, "1", StringComparison.Ordinal);
        }
    }
}

internal sealed class ProcessEnvironmentProbe : IEnvironmentProbe
{
    public string? Read(string name) => Environment.GetEnvironmentVariable(name);
}
