namespace AlvaTo.Service.Guards;

/// <summary>
/// 프로세스 이름을 정책/결정 비교 키로 정규화한다. Path.GetFileName으로 경로/CommandLine 문자열도 단일
/// basename으로 환원 후 .exe 제거·소문자 규약을 적용.
/// </summary>
public static class ProcessNameNormalizer
{
    /// <summary>
    /// 경로·CommandLine 문자열에서 실행 파일명만 추출한다. 디렉터리는 버리고 확장자는 유지한다.
    /// </summary>
    /// <remarks>
    /// 명령줄에 경로가 섞여 있어도 basename만 남기므로, 집합 비교가 <c>c:\\…\\alvato.watchdog.exe</c>
    /// 때문에 불일치하지 않도록 한다. <see cref="System.IO.Path.GetFileName(string)"/> 사용.
    /// </remarks>
    public static string? ExtractExecutableBasename(string? raw)
    {
        var basename = NormalizeToExecutableBasename(raw);
        return string.IsNullOrWhiteSpace(basename) ? null : basename;
    }

    /// <summary>
    /// Keeps the extension and lowercases with the invariant culture. Null or blank input gives an
    /// empty string.
    /// </summary>
    public static string NormalizeForPolicySet(string? raw)
    {
        var basename = ExtractExecutableBasename(raw);
        if (string.IsNullOrWhiteSpace(basename))
        {
            return string.Empty;
        }

        return basename.ToLowerInvariant();
    }

    /// <summary>
    /// System-critical / 프로세스 매치용: 위 정규화 후 말단 <c>.exe</c> 한 번 제거(없으면 그대로).
    /// </summary>
    public static string NormalizeForDecisionKey(string? raw)
    {
        var t = NormalizeForPolicySet(raw);
        if (!t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return t;
        }
        // Removes exactly one trailing ".exe", so "app.exe.exe" becomes "app.exe".
        return t[..^4];
    }

    private static string? NormalizeToExecutableBasename(string? raw)
    {
        // Quotes are stripped before GetFileName, so "\"C:\x\a.exe\"" yields "a.exe" rather than a
        // name with a trailing quote.
        var s = raw?.Trim();
        if (!string.IsNullOrEmpty(s) && (s[0] == '"' || s[0] == '\''))
        {
            var end = s.IndexOf(s[0], 1);
            if (end > 0)
            {
                s = s.Substring(1, end - 1);
            }
        }

        var t = s?.Trim().Trim('"', '\'');
        if (string.IsNullOrWhiteSpace(t))
        {
            return string.Empty;
        }

        var fileName = System.IO.Path.GetFileName(t);
        // GetFileName is empty for input ending in a separator, and in that case the trimmed input
        // is kept whole.
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            t = fileName;
        }

        return t.Trim().Trim('"', '\'');
    }
}
