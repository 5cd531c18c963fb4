using AlvaTo.Common.Media;
using AlvaTo.Service.Media;
using AlvaTo.Service.Policy;
using Serilog.Core;

namespace AlvaTo.Service.Tests.ScreenShare;

public sealed class PolicyStreamQualityBridgeTests
{
    [Fact]
    public void Stream_quality_tier_follows_policy_mode()
    {
        using var policy = new PolicyEngine([], Logger.None);
        var quality = new StreamQualityController(Logger.None);
        // A Balanced baseline gives a known old tier, so the first recorded change reads Balanced
        // to Normal.
        quality.SetBaseline(StreamQualityTier.Balanced, "test");
        var changes = new List<StreamQualityChangedEventArgs>();
        // Subscribed before Attach, so the change made by the initial sync is recorded too.
        quality.ProfileChanged += (_, e) => changes.Add(e);
        using var bridge = new PolicyStreamQualityBridge(policy, quality, Logger.None);

        bridge.Attach(); // initial sync: Idle → Normal
        Assert.Equal(StreamQualityTier.Normal, quality.CurrentTier);

        policy.SetMode(PolicyMode.FocusTime, "test");
        // FocusTime also maps to Normal, and an unchanged tier raises no event, so only two
        // changes are recorded.
        Assert.Equal(StreamQualityTier.Normal, quality.CurrentTier);

        policy.SetMode(PolicyMode.Proctoring, "test");
        Assert.Equal(StreamQualityTier.Max, quality.CurrentTier);
        Assert.Equal(StreamQualityProfile.For(StreamQualityTier.Max), quality.CurrentProfile);
        Assert.Equal(
            [(StreamQualityTier.Balanced, StreamQualityTier.Normal), (StreamQualityTier.Normal, StreamQualityTier.Max)],
            changes.Select(c => (c.OldTier, c.NewTier)));
    }

    [Fact]
    public void Changes_of_other_rules_and_after_detach_leave_the_tier()
    {
        using var policy = new PolicyEngine([], Logger.None);
        var quality = new StreamQualityController(Logger.None);
        var bridge = new PolicyStreamQualityBridge(policy, quality, Logger.None);
        bridge.Attach();
        // The baseline is set after Attach, and an unrelated rule change must not overwrite it.
        quality.SetBaseline(StreamQualityTier.Balanced, "test");

        // A process policy change is not a mode change, so the tier stays at the baseline.
        policy.SetProctoringProcessPolicy([], [], enabled: true, "test");
        Assert.Equal(StreamQualityTier.Balanced, quality.CurrentTier);

        // After Dispose the bridge stops following mode changes and refuses a new Attach.
        bridge.Dispose();
        policy.SetMode(PolicyMode.Proctoring, "test");
        Assert.Equal(StreamQualityTier.Balanced, quality.CurrentTier);
        Assert.Throws<ObjectDisposedException>(bridge.Attach);
    }
}
