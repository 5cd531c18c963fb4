using System.Text.Json;
using AlvaTo.WebRTC;

namespace AlvaTo.WebRTC.Tests;

public sealed class RtcDiagnosticsTests
{
    /// <summary>Candidates as the signalling channel carries them, ending with the engine's gathering marker.</summary>
    private const string SignalledCandidates = """
        [
          { "candidate": "candidate:1 1 udp 1686052607 203.0.113.7 40000 typ srflx raddr 0.0.0.0 rport 0", "sdpMid": "0", "sdpMLineIndex": 0 },
          { "candidate": "candidate:2 1 udp 41885439 198.51.100.2 3478 typ relay raddr 203.0.113.7 rport 40000", "sdpMid": "0", "sdpMLineIndex": 0 },
          { "candidate": "ICE_GATHERING_STATE=2", "sdpMid": null, "sdpMLineIndex": -1 },
          { "candidate": "ICE_GATHERING_STATE=2", "sdpMid": null, "sdpMLineIndex": -1 }
        ]
        """;

    /// <summary>A getStats() document wrapped with the native encoder counters.</summary>
    private const string SenderStats = """
        {
          "rtcStats": {
            "T01": { "type": "transport", "selectedCandidatePairId": "CP1" },
            "CP0": { "type": "candidate-pair", "state": "failed", "localCandidateId": "L2", "remoteCandidateId": "R1" },
            "CP1": { "type": "candidate-pair", "state": "succeeded", "localCandidateId": "L1", "remoteCandidateId": "R1" },
            "L1": { "type": "local-candidate", "candidateType": "host", "protocol": "udp", "networkType": "wifi", "address": "192.168.1.20" },
            "L2": { "type": "local-candidate", "candidateType": "srflx", "protocol": "udp" },
            "R1": { "type": "remote-candidate", "candidateType": "relay", "protocol": "udp" },
            "OV": { "type": "outbound-rtp", "kind": "video", "bytesSent": 123456, "packetsSent": -1, "framesEncoded": 1.5,
                    "frameWidth": 1280, "frameHeight": 720, "framesPerSecond": 29.97, "qualityLimitationReason": "bandwidth", "nackCount": 4 },
            "OA": { "type": "outbound-rtp", "kind": "audio", "bytesSent": 999 }
          },
          "_alvatoEncoder": { "queueSize": 2, "pushed": 100, "popped": 98, "dropped": 2, "encodeError": 0 }
        }
        """;

    [Fact]
    public void Signalled_candidates_are_classified_and_a_missing_host_is_reported_once()
    {
        using var document = JsonDocument.Parse(SignalledCandidates);
        var candidates = document.RootElement.EnumerateArray()
            .Select(c => new IceCandidate(
                c.GetProperty("candidate").GetString()!,
                c.GetProperty("sdpMid").GetString(),
                c.GetProperty("sdpMLineIndex").GetInt32()))
            .ToArray();
        var summary = new IceCandidateRouteSummary();

        // ToArray runs Observe once per candidate, in signalling order, before the counters are
        // read; the lazy Select alone would leave the summary untouched.
        var reports = candidates.Select(summary.Observe).ToArray();

        Assert.Equal(
            new[] { IceCandidateKind.ServerReflexive, IceCandidateKind.Relay, IceCandidateKind.Diagnostic, IceCandidateKind.Diagnostic },
            candidates.Select(c => c.Kind));
        // Only the first gathering marker reports the missing host; the repeated marker returns
        // false, so a duplicate never reports twice.
        Assert.Equal(new[] { false, false, true, false }, reports);
        // Diagnostic markers count toward no candidate kind.
        Assert.Equal((0, 1, 0, 1), (summary.HostCandidateCount, summary.ServerReflexiveCandidateCount,
            summary.PeerReflexiveCandidateCount, summary.RelayCandidateCount));
    }

    /// <summary>
    /// The typ token is matched case-insensitively after extra spaces; an unrecognised or absent
    /// typ and blank input all give Unknown.
    /// </summary>
    [Theory]
    [InlineData("candidate:1 1 udp 2122260223 192.168.1.20 54321 typ  HOST generation 0", IceCandidateKind.Host)]
    [InlineData("candidate:3 1 tcp 1518280447 10.0.0.5 9 typ prflx tcptype active", IceCandidateKind.PeerReflexive)]
    [InlineData("  ICE_CONNECTION_STATE=1", IceCandidateKind.Diagnostic)]
    [InlineData("candidate:4 1 udp 1 10.0.0.5 9 typ bogus", IceCandidateKind.Unknown)]
    [InlineData("candidate:5 1 udp 1 10.0.0.5 9", IceCandidateKind.Unknown)]
    [InlineData(" ", IceCandidateKind.Unknown)]
    public void Candidate_kind_comes_from_the_typ_token(string sdp, IceCandidateKind expected)
    {
        var candidate = new IceCandidate(sdp, "0", 0);

        Assert.Equal(expected, candidate.Kind);
        Assert.Equal(expected == IceCandidateKind.Host, candidate.IsHostCandidate);
        // A connection-state diagnostic is not the gathering-complete marker, so this stays false
        // for every case here.
        Assert.False(candidate.IsGatheringCompleteDiagnostic);
    }

    [Fact]
    public void A_host_candidate_before_the_marker_suppresses_the_report()
    {
        var summary = new IceCandidateRouteSummary();

        Assert.False(summary.Observe(new IceCandidate("candidate:1 1 udp 1 192.168.1.20 5 typ host", "0", 0)));
        // A host seen earlier suppresses the report, even for a marker padded with spaces.
        Assert.False(summary.Observe(new IceCandidate(" ICE_GATHERING_STATE=2 ", null, -1)));
    }

    [Fact]
    public void Sender_stats_report_video_encoder_and_selected_route_without_addresses()
    {
        var report = RtcSenderStatsDiagnostics.Parse(SenderStats);

        Assert.Equal(RtcSenderStatsStatus.Available, report.Status);
        // The audio outbound-rtp entry is left out of Video.
        var video = Assert.Single(report.Video);
        Assert.Equal(123456, video.BytesSent);
        // Negative and fractional counters are reported as missing.
        Assert.Null(video.PacketsSent);
        Assert.Null(video.FramesEncoded);
        Assert.Equal((1280L, 720L, 29.97), (video.Width!.Value, video.Height!.Value, video.FramesPerSecond!.Value));
        Assert.Equal("bandwidth", video.QualityLimitationReason);
        Assert.Equal((2L, 98L), (report.Encoder!.Dropped!.Value, report.Encoder.Popped!.Value));
        // Counters absent from the encoder block come back null rather than zero.
        Assert.Null(report.Encoder.MaxAgeMs);
        // The transport's selected pair wins over the failed one.
        Assert.Equal(new RtcStatsIceRoute("host", "relay", "udp", "wifi", "succeeded"), report.IceRoute);
        Assert.True(report.IceRoute!.UsesHostCandidate);
    }

    /// <summary>
    /// Null and an empty object mean no stats; malformed text or a scalar root is Invalid; a bare
    /// array of stats is accepted.
    /// </summary>
    [Theory]
    [InlineData(null, RtcSenderStatsStatus.Unavailable)]
    [InlineData("{}", RtcSenderStatsStatus.Unavailable)]
    [InlineData("{ not json", RtcSenderStatsStatus.Invalid)]
    [InlineData("42", RtcSenderStatsStatus.Invalid)]
    [InlineData("""[{ "type": "outbound-rtp", "kind": "video" }]""", RtcSenderStatsStatus.Available)]
    public void Sender_stats_status_follows_the_input(string? json, RtcSenderStatsStatus expected)
    {
        Assert.Equal(expected, RtcSenderStatsDiagnostics.Parse(json).Status);
    }

    [Fact]
    public void Route_falls_back_to_a_nominated_pair_and_sender_stats_sanitize_its_values()
    {
        // No transport stat: the nominated, succeeded pair is the route; flags may be strings or 0/1.
        const string stats = """
            [
              { "id": "P0", "type": "candidate-pair", "nominated": 1, "state": "in-progress", "localCandidateId": "L" },
              { "id": "P1", "type": "candidate-pair", "nominated": "TRUE", "state": "succeeded", "localCandidateId": "L", "remoteCandidateId": "R" },
              { "id": "L", "type": "local-candidate", "candidateType": "host", "protocol": "quic", "networkType": "satellite" },
              { "id": "R", "type": "remote-candidate", "candidateType": "  " }
            ]
            """;

        // P0 is nominated but still in progress, so only the succeeded P1 qualifies; a blank
        // candidate type becomes "unknown".
        Assert.Equal(new RtcStatsIceRoute("host", "unknown", "quic", "satellite", "succeeded"),
            RtcStatsIceRouteDiagnostics.TryParseSelectedRoute(stats));
        // Sender stats map protocol and network type outside their known sets to "unknown" and
        // null, while the route parser keeps them verbatim.
        Assert.Equal(new RtcStatsIceRoute("host", "unknown", "unknown", null, "succeeded"),
            RtcSenderStatsDiagnostics.Parse(stats).IceRoute);
        // A nominated pair that failed yields no route, and broken JSON gives null instead of
        // throwing.
        Assert.Null(RtcStatsIceRouteDiagnostics.TryParseSelectedRoute(
            """{ "P": { "type": "candidate-pair", "nominated": true, "state": "failed" } }"""));
        Assert.Null(RtcStatsIceRouteDiagnostics.TryParseSelectedRoute("{ broken"));
    }
}
