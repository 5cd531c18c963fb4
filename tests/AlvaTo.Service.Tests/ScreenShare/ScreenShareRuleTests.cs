using System.Text.Json;
using AlvaTo.Common.Media;
using AlvaTo.Service.Media;
using AlvaTo.Service.ScreenShare;
using Serilog.Core;

namespace AlvaTo.Service.Tests.ScreenShare;

/// <summary>Rules behind the worker's start arguments, restart delays and the stream quality tier.</summary>
public sealed class ScreenShareRuleTests
{
    /// <summary>
    /// Only Proctoring at Normal gets the fixed proctoring profile; Balanced, or any FocusTime
    /// case, keeps the current profile.
    /// </summary>
    [Theory]
    [InlineData(ScreenShareMode.Proctoring, StreamQualityTier.Normal, true)]
    [InlineData(ScreenShareMode.Proctoring, StreamQualityTier.Balanced, false)]
    [InlineData(ScreenShareMode.FocusTime, StreamQualityTier.Normal, false)]
    public void Start_profile_is_proctoring_only_for_proctoring_below_balanced(
        ScreenShareMode mode, StreamQualityTier? tier, bool expectProctoringProfile)
    {
        // Max as the current profile keeps the pass-through result apart from the proctoring
        // profile.
        var current = StreamQualityProfile.For(StreamQualityTier.Max);

        var profile = ScreenShareWorkerStartPolicy.ResolveQualityProfileForStart(mode, tier, current);

        // Assert.Same compares references, so an equal copy of either profile would fail.
        Assert.Same(expectProctoringProfile ? StreamQualityProfile.Proctoring : current, profile);
    }

    /// <summary>
    /// The override only raises: Boost lifts Normal but leaves Max; suppression keeps the baseline;
    /// a null override keeps it too.
    /// </summary>
    [Theory]
    [InlineData(StreamQualityTier.Normal, StreamQualityTier.Boost, false, StreamQualityTier.Boost)]
    [InlineData(StreamQualityTier.Normal, StreamQualityTier.Boost, true, StreamQualityTier.Normal)]
    [InlineData(StreamQualityTier.Max, StreamQualityTier.Boost, false, StreamQualityTier.Max)]
    [InlineData(StreamQualityTier.Balanced, null, false, StreamQualityTier.Balanced)]
    public void Merge_raises_by_override_unless_suppressed(
        StreamQualityTier baseline, StreamQualityTier? overrideTier, bool suppressed, StreamQualityTier expected)
    {
        Assert.Equal(expected, StreamQualityTierPolicy.Merge(baseline, overrideTier, suppressed));
    }

    [Fact]
    public void Suppression_source_is_keyed_before_colon_and_bypass_ignores_it()
    {
        var quality = new StreamQualityController(Logger.None);
        // The source is the text before the colon, here "media.iceRoute".
        quality.SetPriorityBoostSuppressed(true, "media.iceRoute:constrained");
        quality.RequestPriorityBoost("view-request");
        Assert.Equal(StreamQualityTier.Normal, quality.CurrentTier);

        // Another reason of the same source lifts it.
        quality.SetPriorityBoostSuppressed(false, "media.iceRoute:host");
        Assert.Equal(StreamQualityTier.Boost, quality.CurrentTier);

        // A second source, "wan", suppresses on its own.
        quality.SetPriorityBoostSuppressed(true, "wan:latency");
        Assert.Equal(StreamQualityTier.Normal, quality.CurrentTier);
        // bypassSuppression reaches Boost even while "wan" still suppresses.
        quality.RequestPriorityBoost("pin", bypassSuppression: true);
        Assert.Equal(StreamQualityTier.Boost, quality.CurrentTier);
    }

    /// <summary>
    /// A cloud-sfu route or a reported reason suppresses, unless same-LAN, a local tree relay or a
    /// local forwarder is flagged; lan-p2p with reason "ok" does not.
    /// </summary>
    [Theory]
    [InlineData("""{"route":"cloud-sfu"}""", true)]
    [InlineData("""{"reason":"wan-degraded"}""", true)]
    [InlineData("""{"route":"cloud-sfu","isSameLAN":true}""", false)]
    [InlineData("""{"route":"cloud-sfu","localTreeRelayAvailable":true}""", false)]
    [InlineData("""{"route":"cloud-sfu","localForwarderAvailable":true}""", false)]
    [InlineData("""{"route":"lan-p2p","reason":"ok"}""", false)]
    public void Route_context_suppresses_boost_on_cloud_or_fallback_unless_a_local_path_exists(string json, bool expected)
    {
        using var doc = JsonDocument.Parse(json);

        Assert.Equal(expected, StreamQualityRouteContextPolicy.IsPriorityBoostSuppressed(doc.RootElement));
    }

    /// <summary>
    /// The first crash waits the first default step of 1 s; the fourth is past the default steps
    /// and waits the 60 s cooldown.
    /// </summary>
    [Theory]
    [InlineData(1, 1, false)]
    [InlineData(4, 60, true)]
    public void Crash_restart_walks_the_backoff_then_cools_down(int crashCount, int expectedSeconds, bool cooldown)
    {
        var schedule = ScreenShareCrashRestartPolicy.Resolve(
            crashCount, ScreenShareCoordinator.DefaultCrashBackoff, ScreenShareCoordinator.DefaultCrashCooldown);

        Assert.Equal(TimeSpan.FromSeconds(expectedSeconds), schedule.Delay);
        Assert.Equal(cooldown, schedule.Cooldown);
    }

    [Fact]
    public void Empty_backoff_goes_straight_to_cooldown()
    {
        // With no backoff steps, even the first crash waits the cooldown.
        var schedule = ScreenShareCrashRestartPolicy.Resolve(1, [], TimeSpan.FromSeconds(7));

        Assert.Equal(new ScreenShareCrashRestartSchedule(TimeSpan.FromSeconds(7), Cooldown: true), schedule);
    }
}
