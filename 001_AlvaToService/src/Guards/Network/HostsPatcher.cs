using System.Globalization;
using System.Text;

namespace AlvaTo.Service.Guards.Network;

public sealed class HostsPatcher
{
    public const string BeginMarker = "# BEGIN ALVATO";
    public const string EndMarker = "# END ALVATO";

    private readonly string _hostsPath;
    private readonly Serilog.ILogger _logger;

    public HostsPatcher(string hostsPath, Serilog.ILogger logger)
    {
        ArgumentException.ThrowIfNullOrEmpty(hostsPath);
        ArgumentNullException.ThrowIfNull(logger);
        _hostsPath = hostsPath;
        _logger = logger.ForContext<HostsPatcher>();
    }

    public static string DefaultSystemPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    public void Apply(IEnumerable<string> blockedDomains)
    {
        ArgumentNullException.ThrowIfNull(blockedDomains);

        string content = File.Exists(_hostsPath) ? File.ReadAllText(_hostsPath) : string.Empty;
        string withoutBlock = RemoveBlock(content);
        string block = BuildBlock(blockedDomains);
        string updated = string.IsNullOrWhiteSpace(withoutBlock)
            ? block
            : withoutBlock.TrimEnd() + "\r\n\r\n" + block;

        File.WriteAllText(_hostsPath, updated);
        _logger.Information("HostsPatcher Apply (path={Path})", _hostsPath);
    }

    public void Clear()
    {
        if (!File.Exists(_hostsPath))
        {
            return;
        }

        string content = File.ReadAllText(_hostsPath);
        // Text after the end marker is kept, and the result ends in exactly one CRLF, so a file
        // that held only the section becomes "\r\n".
        string cleared = RemoveBlock(content).TrimEnd() + "\r\n";
        File.WriteAllText(_hostsPath, cleared);
        _logger.Information("HostsPatcher Clear (path={Path})", _hostsPath);
    }

    public IReadOnlyList<string> ReadCurrent()
    {
        if (!File.Exists(_hostsPath))
        {
            return Array.Empty<string>();
        }

        string content = File.ReadAllText(_hostsPath);
        int begin = content.IndexOf(BeginMarker, StringComparison.Ordinal);
        // The end marker is searched from the start of the file, so an end marker before the first
        // begin marker makes this return empty.
        int end = content.IndexOf(EndMarker, StringComparison.Ordinal);
        if (begin < 0 || end < 0 || end < begin)
        {
            return Array.Empty<string>();
        }

        // The slice starts on the begin marker line, which the '#' filter drops, and stops before
        // the end marker; lines keep any trailing '\r', which ExtractDomain trims.
        string block = content.Substring(begin, end - begin);
        return block.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(line => !line.TrimStart().StartsWith('#'))
            .Select(ExtractDomain)
            .Where(d => !string.IsNullOrEmpty(d))
            .ToList();
    }

    public bool IsInSync(IEnumerable<string> expected)
    {
        ArgumentNullException.ThrowIfNull(expected);

        // Both sides are sorted ordinally, so order does not matter, but case does and duplicates
        // must occur equally often: {b.com, a.com} matches {a.com, b.com} but not {A.com, b.com}.
        string[] current = ReadCurrent().OrderBy(x => x, StringComparer.Ordinal).ToArray();
        string[] target = expected.OrderBy(x => x, StringComparer.Ordinal).ToArray();

        return current.AsSpan().SequenceEqual(target.AsSpan(), StringComparer.Ordinal);
    }

    // CRLF 줄바꿈을 대비해 \r 도 포함한다.
    private static string RemoveBlock(string content)
    {
        int begin = content.IndexOf(BeginMarker, StringComparison.Ordinal);
        if (begin < 0)
        {
            return content;
        }

        // Searching from begin skips earlier end markers; a begin marker with no end after it
        // drops everything from begin to the end of the file.
        int end = content.IndexOf(EndMarker, begin, StringComparison.Ordinal);
        if (end < 0)
        {
            return content[..begin];
        }

        end += EndMarker.Length;
        // Line breaks right after the end marker go with the section, so the following text joins
        // directly onto what preceded the begin marker.
        while (end < content.Length && (content[end] == '\n' || content[end] == '\r'))
        {
            end++;
        }

        return content[..begin] + (end < content.Length ? content[end..] : string.Empty);
    }

    private static string BuildBlock(IEnumerable<string> domains)
    {
        var sb = new StringBuilder();
        sb.AppendLine(BeginMarker);
        foreach (string d in domains)
        {
            if (string.IsNullOrWhiteSpace(d))
            {
                continue;
            }

            sb.AppendLine(CultureInfo.InvariantCulture, $"127.0.0.1 {d.Trim()}");
        }

        sb.AppendLine(EndMarker);
        return sb.ToString();
    }

    private static string ExtractDomain(string line)
    {
        // "127.0.0.1 example.com" 포맷만 처리. 주석·공백은 빈 문자열.
        string trimmed = line.Trim();
        if (trimmed.Length == 0 || trimmed.StartsWith('#'))
        {
            return string.Empty;
        }

        string[] parts = trimmed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return string.Empty;
        }

        return parts[1];
    }
}
