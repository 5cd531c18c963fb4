using AlvaTo.BehaviorAnalysis;
using AlvaTo.BehaviorAnalysis.Dsl;
using AlvaTo.Service.Policy;
using Serilog;

namespace AlvaTo.Service.Tests.Behavior;

public sealed class BehaviorRuleTests
{
    /// <summary>
    /// A fixed T0 keeps the timeline of every evaluation the same.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 1, 5, 9, 0, 0, TimeSpan.Zero);

    private static BehaviorRule ShippedIdleReturn()
        => Assert.Single(BehaviorRuleFileCatalog.LoadBundled(Serilog.Core.Logger.None), r => r.Id == "intervention.matcher.idle_return");

    /// <summary>Feeds a leave-and-return, with the microphone voiced, and evaluates.</summary>
    private static IReadOnlyList<BehaviorEventMatch> LeaveAndReturn(BehaviorRule rule)
    {
        // The clock sits at T0 + 5 s, one second after the return.
        var clock = new ManualClock(T0.AddSeconds(5));
        using var evaluator = new RuleEvaluator([rule], clock, PersonaWeights.Default);
        var snapshot = new BehaviorSnapshot(T0, 0, 0, 0, 0, false, false, true, true, false, false, 0);
        // Face away, then leave frame at T0, then return at T0 + 4 s.
        evaluator.Observe(new BehaviorStateTransition(BehaviorState.FaceAway, BehaviorState.LeaveFrame, T0, snapshot));
        evaluator.Observe(new BehaviorStateTransition(BehaviorState.LeaveFrame, BehaviorState.Returned, T0.AddSeconds(4), snapshot));
        // Voiced audio at the moment of return. The exclude test below turns on this sample.
        evaluator.Observe(new SignalSample("audio.voiced", 1, true, T0.AddSeconds(4)));
        return evaluator.Evaluate();
    }

    [Fact]
    public void Bundled_rules_load_from_the_output_and_the_count_is_logged()
    {
        var sink = new ListSink();
        using var logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();

        var rules = BehaviorRuleFileCatalog.LoadBundled(logger);

        Assert.NotEmpty(rules);
        // Finds the log event by template prefix with an ordinal comparison, whatever the rendered
        // values are.
        var loaded = Assert.Single(sink.Events, e => e.MessageTemplate.Text.StartsWith("BehaviorRuleFileCatalog loaded", StringComparison.Ordinal));
        // The logged Count must equal the number of rules returned.
        Assert.Equal(rules.Count.ToString(), loaded.Properties["Count"].ToString());
    }

    [Fact]
    public void Shipped_idle_return_rule_matches_a_leave_and_return()
    {
        var match = Assert.Single(LeaveAndReturn(ShippedIdleReturn()));

        Assert.Equal(("intervention.matcher.idle_return", "summon_coach_pet"), (match.RuleId, match.ResponseKind));
        // The evidence holds only LeaveFrame and Returned; the earlier FaceAway state is not in
        // it.
        Assert.Equal(["LeaveFrame", "Returned"], match.Evidence.MatchedStateSequence);
    }

    [Fact]
    public void Shipped_rule_with_an_exclude_that_holds_does_not_match()
    {
        // The exclude holds because audio.voiced is true at the return, so the rule must not
        // match.
        var rule = ShippedIdleReturn() with { Excludes = [new ExcludePredicate("audio.voiced", true, null, null)] };

        Assert.Empty(LeaveAndReturn(rule));
    }
}
