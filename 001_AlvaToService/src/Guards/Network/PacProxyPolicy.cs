using System.Globalization;
using System.Text;

namespace AlvaTo.Service.Guards.Network;

/// <summary>
/// PAC 스크립트를 생성할 차단 도메인 정책.
/// </summary>
public sealed class PacProxyPolicy
{
    public IReadOnlyList<string> BlockedDomains { get; init; } = Array.Empty<string>();

    /// <summary>strict 모드: 매칭 안 된 host도 차단 (default는 DIRECT).</summary>
    public bool StrictMode { get; init; }

    public string RenderPac()
    {
        var sb = new StringBuilder();
        sb.AppendLine("function FindProxyForURL(url, host) {");
        foreach (string domain in BlockedDomains)
        {
            if (string.IsNullOrWhiteSpace(domain))
            {
                continue;
            }

            // Double quotes are stripped so a domain cannot end the JavaScript string literal it
            // is placed in.
            string safe = domain.Replace("\"", string.Empty, StringComparison.Ordinal);
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"  if (dnsDomainIs(host, \"{safe}\") || host == \"{safe}\") return \"PROXY 127.0.0.1:1\";");
        }

        sb.AppendLine(StrictMode ? "  return \"PROXY 127.0.0.1:1\";" : "  return \"DIRECT\";");
        sb.AppendLine("}");
        return sb.ToString();
    }
}
