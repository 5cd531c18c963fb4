/*
 * Converts one media section of an SDP offer into the RtpParameters shape that mediasoup-client
 * consumes. FromSdp cuts out the first m= block of the requested kind. It then runs separate regex
 * passes over that block for codecs, header extensions, rid encodings, mid and cname, and stores
 * the results in an immutable instance. ToJsonShape projects that instance into anonymous objects
 * with camelCase member names for serialization. Every helper is static and reads only the section
 * string, so calls share no state.
 */
using System.Text.RegularExpressions;

namespace AlvaTo.ScreenShare.Worker.WebRtc;

/// <summary>
/// Offer SDP을 mediasoup RtpParameters로 변환.
/// mediasoup은 SDP 대신 RtpParameters 형식을 기대한다.
/// </summary>
public sealed class MediasoupRtpParameters
{
    /// <summary>
    /// These default to empty collections because ToJsonShape calls Select on each list, which
    /// would throw on null.
    /// </summary>
    public IReadOnlyList<Codec> Codecs { get; init; } = [];
    public IReadOnlyList<HeaderExtension> HeaderExtensions { get; init; } = [];
    public IReadOnlyList<Encoding> Encodings { get; init; } = [];
    public string? Mid { get; init; }
    /// <summary>
    /// When this stays null, ToJsonShape substitutes a fixed fallback cname.
    /// </summary>
    public string? Cname { get; init; }

    /// <summary>
    /// Offer SDP의 "m=audio"/"m=video" 섹션에서 RtpParameters 추출.
    /// </summary>
    public static MediasoupRtpParameters FromSdp(string sdp, string kind)
    {
        // Null, empty or whitespace input throws ArgumentException before any parsing starts.
        ArgumentException.ThrowIfNullOrWhiteSpace(sdp);
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);

        // This throws InvalidOperationException when the SDP has no section of that kind. isAudio
        // is true only for the exact lowercase string "audio".
        var (section, isAudio) = ExtractMediaSection(sdp, kind);

        return new MediasoupRtpParameters
        {
            Codecs = ParseCodecs(section, isAudio),
            HeaderExtensions = ParseHeaderExtensions(section),
            Encodings = ParseEncodings(section),
            Mid = ParseMid(section),
            Cname = ParseCname(section),
        };
    }

    /// <summary>mediasoup-client가 기대하는 wire 형태 (camelCase JSON).</summary>
    /// <remarks>
    /// `mid`,
    /// `codecs[].{mimeType, payloadType, clockRate, channels, parameters, rtcpFeedback[{type, parameter}]}`,
    /// `headerExtensions[].{uri, id, encrypt}`,
    /// `encodings[].{rid, ssrc?, scalabilityMode}`, `rtcp.{cname, reducedSize}`.
    /// </remarks>
    public object ToJsonShape() => new
    {
        mid = Mid,
        codecs = Codecs.Select(c => new
        {
            mimeType = c.MimeType,
            payloadType = c.PayloadType,
            clockRate = c.ClockRate,
            channels = c.Channels,
            parameters = c.Parameters,
            rtcpFeedback = c.RtcpFeedback.Select(ParseFeedback).ToArray(),
        }).ToArray(),
        headerExtensions = HeaderExtensions.Select(h => new
        {
            uri = h.Uri,
            id = h.Id,
            encrypt = false,
        }).ToArray(),
        encodings = Encodings.Select(e =>
        {
            // mediasoup-client `RtpEncodingParameters.ssrc?: number`:
            // ssrc가 없으면 필드 자체를 생략 — 'ssrc': null 회피.
            return e.Ssrc.HasValue
                ? (object)new { rid = e.Rid, ssrc = e.Ssrc.Value, scalabilityMode = e.ScalabilityMode }
                : new { rid = e.Rid, scalabilityMode = e.ScalabilityMode };
        }).ToArray(),
        rtcp = new { cname = Cname ?? "fp-fallback", reducedSize = true },
    };

    private static object ParseFeedback(string fb)
    {
        // The value is split at the first space only: "nack pli" gives type "nack" and parameter
        // "pli", while "transport-cc" gives parameter "".
        var pair = fb.Split(' ', 2);
        return new { type = pair[0], parameter = pair.Length > 1 ? pair[1] : "" };
    }

    private static (string section, bool isAudio) ExtractMediaSection(string sdp, string kind)
    {
        // Trimming '\r' makes CRLF SDP behave like LF SDP, so the later regexes and the '^'
        // anchors see clean lines.
        var lines = sdp.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        // The trailing space keeps a longer media name with the same prefix from matching. Only
        // the first matching section is used.
        var start = Array.FindIndex(lines, l => l.StartsWith("m=" + kind + " ", StringComparison.Ordinal));
        if (start < 0) throw new InvalidOperationException("m=" + kind + " 섹션 없음");

        // The section runs to the next m= line or to the end of the SDP. Session-level lines
        // before it are never seen, so a session-level extmap or cname is ignored.
        var end = Array.FindIndex(lines, start + 1, l => l.StartsWith("m=", StringComparison.Ordinal));
        if (end < 0) end = lines.Length;

        return (string.Join('\n', lines[start..end]), kind == "audio");
    }

    private static List<Codec> ParseCodecs(string section, bool isAudio)
    {
        // Entries are keyed by payload type. A repeated rtpmap for the same type replaces the
        // earlier entry and drops its fmtp and feedback.
        var dict = new Dictionary<int, (string Mime, int Clock, int? Channels, Dictionary<string, object> Params, List<string> Feedback)>();

        foreach (var rawLine in section.Split('\n'))
        {
            var m = Regex.Match(rawLine,
                @"^a=rtpmap:(\d+) ([^/]+)/(\d+)(?:/(\d+))?");
            if (m.Success)
            {
                var pt = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                var name = m.Groups[2].Value;
                var clock = int.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
                int? ch = m.Groups[4].Success ? int.Parse(m.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture) : null;

                // audio codec name은 lowercase로 정규화(Opus→opus).
                // video codec name은 SDP 원본 유지: SDP "H264" → mimeType "video/H264".
                var normalized = isAudio ? name.ToLowerInvariant() : name;
                var mime = isAudio
                    ? "audio/" + normalized
                    : "video/" + normalized;

                // The tuple holds references to a fresh dictionary and list, so the fmtp and
                // rtcp-fb branches fill this stored entry even though the tuple is copied out.
                dict[pt] = (mime, clock, ch, [], []);
                continue;
            }

            m = Regex.Match(rawLine, @"^a=fmtp:(\d+) (.+)");
            // fmtp and rtcp-fb lines apply only when their rtpmap appeared earlier in the section.
            // Lines for an unknown payload type fall through and are ignored.
            if (m.Success && dict.TryGetValue(int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), out var existing))
            {
                foreach (var kvRaw in m.Groups[2].Value.Split(';'))
                {
                    var pair = kvRaw.Split('=', 2);
                    if (pair.Length != 2) continue;
                    var key = pair[0].Trim();
                    var text = pair[1].Trim();
                    // Integer values are stored as int and others as string.
                    // "packetization-mode=1;profile-level-id=42e01f" gives 1 and "42e01f". The apt
                    // check below depends on apt being an int. A repeated key overwrites the
                    // earlier value.
                    existing.Params[key] = int.TryParse(text, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var intVal)
                        ? intVal : text;
                }
                continue;
            }

            m = Regex.Match(rawLine, @"^a=rtcp-fb:(\d+) (.+)");
            if (m.Success && dict.TryGetValue(int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), out var feedbackCodec))
            {
                feedbackCodec.Feedback.Add(m.Groups[2].Value.Trim());
                continue;
            }
        }

        // opus + h264(및 그 rtx)만 허용, 나머지 codec은 제외
        var kept = dict
            .Where(x => IsAcceptedPrimary(x.Value.Mime) || IsRtx(x.Value.Mime))
            .ToDictionary(x => x.Key, x => x.Value);

        // Non-rtx codecs pass as they are. An rtx entry survives only if its int apt names a kept
        // payload type: rtx 97 with apt=96 stays only when 96 is H264. Output is sorted by payload
        // type, not by SDP order.
        return [.. kept
            .Where(x => !x.Value.Mime.EndsWith("/rtx", StringComparison.OrdinalIgnoreCase)
                      || (x.Value.Params.TryGetValue("apt", out var apt) && apt is int aptId && kept.ContainsKey(aptId)))
            .OrderBy(x => x.Key)
            .Select(x => new Codec(x.Value.Mime, x.Key, x.Value.Clock, x.Value.Channels, x.Value.Params, x.Value.Feedback))
        ];
    }

    /// <summary>
    /// The comparison ignores case, so an SDP name "h264" is accepted, but the emitted mimeType
    /// keeps "video/h264".
    /// </summary>
    private static bool IsAcceptedPrimary(string mime) =>
        mime.Equals("audio/opus", StringComparison.OrdinalIgnoreCase) ||
        mime.Equals("video/H264", StringComparison.OrdinalIgnoreCase);

    private static bool IsRtx(string mime) =>
        mime.EndsWith("/rtx", StringComparison.OrdinalIgnoreCase);

    private static List<HeaderExtension> ParseHeaderExtensions(string section)
    {
        var list = new List<HeaderExtension>();
        foreach (var rawLine in section.Split('\n'))
        {
            // A line such as "a=extmap:3/sendonly uri" fails this pattern because a space must
            // follow the digits, so it is skipped. Direction is always stored as "sendrecv".
            var m = Regex.Match(rawLine, @"^a=extmap:(\d+) (\S+)");
            if (!m.Success) continue;
            var uri = m.Groups[2].Value;
            if (!AllowedHeaderExtensions.Contains(uri)) continue;
            list.Add(new HeaderExtension(uri, int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), "sendrecv"));
        }
        return list;
    }

    /// <summary>
    /// mediasoup-client가 수용하는 RTP HeaderExtension URI 화이트리스트.
    /// 목록에 없는 URI는 RtpParameters에서 제외한다.
    /// </summary>
    private static readonly HashSet<string> AllowedHeaderExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "urn:ietf:params:rtp-hdrext:sdes:mid",
        "urn:ietf:params:rtp-hdrext:sdes:rtp-stream-id",
        "urn:ietf:params:rtp-hdrext:sdes:repaired-rtp-stream-id",
        "urn:ietf:params:rtp-hdrext:toffset",
        "http://www.webrtc.org/experiments/rtp-hdrext/abs-send-time",
        "urn:3gpp:video-orientation",
        "http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01",
        "urn:ietf:params:rtp-hdrext:framemarking",
        "urn:ietf:params:rtp-hdrext:ssrc-audio-level",
        "urn:ietf:params:rtp-hdrext:csrc-audio-level",
        "http://www.webrtc.org/experiments/rtp-hdrext/abs-capture-time",
    };

    private static List<Encoding> ParseEncodings(string section)
    {
        var rids = new List<string>();
        foreach (var rawLine in section.Split('\n'))
        {
            // Only rids declared with the send direction count. "a=rid:h send" yields rid "h", and
            // encodings keep SDP order.
            var m = Regex.Match(rawLine, @"^a=rid:(\S+) send");
            if (m.Success) rids.Add(m.Groups[1].Value);
        }

        if (rids.Count > 0)
        {
            // ssrc는 비워 두어 JSON에서 생략되게 한다.
            return [.. rids.Select(r => new Encoding(r, null, null))];
        }
        // Without send rids, the result is one encoding with an empty rid, and ToJsonShape still
        // emits rid "".
        return [new Encoding(string.Empty, null, null)];
    }

    private static string? ParseMid(string section)
    {
        // Multiline makes '^' match at each line start. The first a=mid line in the section wins.
        var m = Regex.Match(section, @"^a=mid:(\S+)", RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value : null;
    }

    private static string? ParseCname(string section)
    {
        // When several a=ssrc lines carry a cname, as with a primary and an rtx ssrc, the first
        // one listed is used.
        var m = Regex.Match(section, @"^a=ssrc:\d+\s+cname:(\S+)", RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value : null;
    }

    public sealed record Codec(string MimeType, int PayloadType, int ClockRate, int? Channels,
        IReadOnlyDictionary<string, object> Parameters, IReadOnlyList<string> RtcpFeedback);

    public sealed record HeaderExtension(string Uri, int Id, string Direction = "sendrecv");

    /// <summary>
    /// The parser always passes null for Ssrc and ScalabilityMode.
    /// </summary>
    public sealed record Encoding(string Rid, uint? Ssrc = null, string? ScalabilityMode = null);
}
