using AlvaTo.BehaviorAnalysis.Dsl;

namespace AlvaTo.BehaviorAnalysis.Tests;

public sealed class RuleEvaluatorTests
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 5, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Held durations are judged against this clock, not only sample times, so a test can move time
    /// without observing anything.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = T0;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>A rule document with the given parts; everything else is empty.</summary>
    private static BehaviorRule Rule(string sequence = "[]", string signals = "[]", string patterns = "[]", string personas = "[]", double confidenceMin = 0.5)
        => BehaviorRuleLoader.FromJson($$"""
            {
              "id": "test.rule", "version": 1, "priority": "P2",
              "applies": { "platforms": [], "examMode": false, "personas": {{personas}} },
              "windowSec": 30,
              "stateSequence": {{sequence}}, "signals": {{signals}}, "patterns": {{patterns}}, "excludes": [],
              "response": { "kind": "flag", "confidenceMin": {{confidenceMin}},
                "explanation": { "title": "t", "evidence": [], "alternativeExplanations": [],
                  "contextSnapshot": { "frames": 0, "secondsBack": 0, "includeProcessTree": false } } }
            }
            """);

    /// <summary>
    /// The sample counts as active only when the value is above zero. A zero reading meets "ge 0"
    /// but still ends an activation, as the pattern test relies on.
    /// </summary>
    private static SignalSample Voiced(double seconds, double value) => new("audio.voiced", value, value > 0, T0.AddSeconds(seconds));

    [Fact]
    public void Signal_must_meet_op_and_value_for_minDurMs_without_a_break()
    {
        var clock = new Clock();
        using var evaluator = new RuleEvaluator(
            [Rule(signals: """[{ "type": "audio.voiced", "op": "ge", "value": 0.5, "minDurMs": 1000 }]""")], clock, PersonaWeights.Default);

        evaluator.Observe(Voiced(0, 0.8));
        clock.Now = T0.AddSeconds(0.5);
        evaluator.Observe(Voiced(0.5, 0.9));
        // Held from 0 to 0.5 s, only half of the 1000 ms.
        Assert.Empty(evaluator.Evaluate());

        // A reading under the value breaks the run; the held time starts again.
        evaluator.Observe(Voiced(0.8, 0.2));
        evaluator.Observe(Voiced(1.0, 0.7));
        clock.Now = T0.AddSeconds(1.5);
        evaluator.Observe(Voiced(1.5, 0.7));
        // The 0.2 reading broke the run, which restarted at 1.0 s, so 1.5 s gives only 500 ms.
        Assert.Empty(evaluator.Evaluate());

        clock.Now = T0.AddSeconds(2);
        evaluator.Observe(Voiced(2, 0.6));
        // At 2 s the run begun at 1.0 s reaches the full 1000 ms.
        Assert.Equal(["audio.voiced"], Assert.Single(evaluator.Evaluate()).Evidence.MatchedSignalTypes);
        // Still holding: not reported again.
        Assert.Empty(evaluator.Evaluate());
    }

    [Fact]
    public void AnyOf_element_matches_any_listed_state_once_held_for_minDurMs()
    {
        var clock = new Clock();
        using var evaluator = new RuleEvaluator(
            [Rule(sequence: """[{ "anyOf": ["LookingAround", "LookingNeighbor"], "minDurMs": 2000 }]""")], clock, PersonaWeights.Default);
        var snapshot = new BehaviorSnapshot(T0, 0, 30, 0, 1, true, false, false, true, false, false, 0);

        evaluator.Observe(new BehaviorStateTransition(BehaviorState.None, BehaviorState.LookingNeighbor, T0, snapshot));
        clock.Now = T0.AddSeconds(1.9);
        // 1.9 s is under 2000 ms. The match at 2 s comes from the clock alone, with no new
        // transition.
        Assert.Empty(evaluator.Evaluate());

        clock.Now = T0.AddSeconds(2);
        Assert.Equal(["LookingNeighbor"], Assert.Single(evaluator.Evaluate()).Evidence.MatchedStateSequence);
    }

    [Theory]
    [InlineData(0.4, false)]
    [InlineData(0.6, true)]
    public void Persona_weight_below_confidenceMin_suppresses_the_match(double weight, bool matches)
    {
        var clock = new Clock();
        // The persona weight becomes the match's confidence. 0.4 falls under confidenceMin 0.5 and
        // is dropped, while 0.6 passes.
        var weights = new PersonaWeights(new Dictionary<string, double> { ["novice"] = weight });
        using var evaluator = new RuleEvaluator(
            [Rule(signals: """[{ "type": "audio.voiced", "op": "gt", "value": 0 }]""", personas: """["novice"]""")], clock, weights);

        evaluator.Observe(Voiced(0, 1));

        var found = evaluator.Evaluate();
        Assert.Equal(matches, found.Count == 1);
        if (matches) Assert.Equal(weight, found[0].Confidence);
    }

    [Fact]
    public void Pattern_needs_its_count_of_activations_within_its_span()
    {
        var clock = new Clock();
        using var evaluator = new RuleEvaluator(
            [Rule(signals: """[{ "type": "audio.voiced", "op": "ge", "value": 0 }]""", patterns: """[{ "kind": "audio.voiced", "value": 2, "withinSec": 10 }]""")],
            clock, PersonaWeights.Default);

        evaluator.Observe(Voiced(0, 1));
        evaluator.Observe(Voiced(1, 1));
        // Staying active is one activation, not two.
        Assert.Empty(evaluator.Evaluate());

        evaluator.Observe(Voiced(2, 0));
        // The second activation, at 3 s, falls within the 10 s span of the first.
        clock.Now = T0.AddSeconds(3);
        evaluator.Observe(Voiced(3, 1));
        Assert.Equal(1, Assert.Single(evaluator.Evaluate()).Evidence.PatternCount);
    }
}
