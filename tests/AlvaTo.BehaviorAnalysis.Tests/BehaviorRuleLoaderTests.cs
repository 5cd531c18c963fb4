using System.Text;
using System.Text.Json;
using AlvaTo.BehaviorAnalysis.Dsl;

namespace AlvaTo.BehaviorAnalysis.Tests;

/// <summary>
/// Each test fills one rule template, so cases differ only in the state sequence or the priority.
/// </summary>
public sealed class BehaviorRuleLoaderTests
{
    /// <summary>A hand-written rule file: comments and trailing commas are allowed.</summary>
    private const string RuleTemplate = """
        {
          // gaze leaves the screen, then looks down or aside
          "id": "proctoring.gaze.away_then_down",
          "version": 2,
          "priority": PRIORITY,
          "applies": { "platforms": ["windows_pc"], "examMode": true, "personas": [] },
          "windowSec": 10,
          "stateSequence": SEQUENCE,
          "signals": [ { "type": "gaze.offscreen", "op": "ge", "value": 0.8, "minDurMs": 500 } ],
          "patterns": [ { "kind": "repeat", "value": 3, "withinSec": 60 } ],
          "excludes": [ { "type": "calibration.active", "anyTrue": true } ],
          "response": {
            "kind": "flag_for_review",
            "confidenceMin": 0.7,
            "explanation": {
              "title": "Looked away then down",
              "evidence": ["gaze"],
              "alternativeExplanations": ["reading the question"],
              "contextSnapshot": { "frames": 30, "secondsBack": 5, "includeProcessTree": false },
            },
          },
        }
        """;

    /// <summary>
    /// The sequence is spliced in as raw JSON, so cases can pass shapes the loader must refuse. The
    /// default priority is the JSON string "P2", quotes included.
    /// </summary>
    private static string Rule(string sequence, string priority = "\"P2\"")
        => RuleTemplate.Replace("SEQUENCE", sequence).Replace("PRIORITY", priority);

    [Fact]
    public void Rule_document_with_single_and_anyOf_states_loads_and_round_trips()
    {
        var rule = BehaviorRuleLoader.FromJson(
            Rule("""["FaceAway", { "anyOf": ["LookDown", "LookAside"], "minDurMs": 800 }, { "anyOf": ["Idle"] }]"""));

        Assert.Equal(("proctoring.gaze.away_then_down", 2, RulePriority.P2), (rule.Id, rule.Version, rule.Priority));
        Assert.Equal(3, rule.StateSequence.Count);
        Assert.Equal(StateSequenceElement.FromSingle("FaceAway"), rule.StateSequence[0]);
        Assert.Null(rule.StateSequence[1].SingleState);
        Assert.Equal(new[] { "LookDown", "LookAside" }, rule.StateSequence[1].AnyOf!.AnyOfStates);
        Assert.Equal(800, rule.StateSequence[1].AnyOf!.MinDurMs);
        // An anyOf element without minDurMs loads with a null MinDurMs, not zero.
        Assert.Null(rule.StateSequence[2].AnyOf!.MinDurMs);
        Assert.Equal(0.8, rule.Signals[0].Value);
        Assert.True(rule.Excludes[0].AnyTrue);
        Assert.Equal(30, rule.Response.Explanation.ContextSnapshot.Frames);

        // Written back, the sequence keeps its two shapes and reads back to the same document.
        var json = BehaviorRuleLoader.ToJson(rule);
        // Single states are written back as bare strings and anyOf elements as objects. A null
        // minDurMs is left out, not written as null.
        Assert.Contains("""["FaceAway",{"anyOf":["LookDown","LookAside"],"minDurMs":800},{"anyOf":["Idle"]}]""", json);
        Assert.Contains("\"priority\":\"P2\"", json);
        var again = BehaviorRuleLoader.FromUtf8Bytes(BehaviorRuleLoader.ToUtf8Bytes(rule));
        // Comparing the JSON of both passes shows the UTF-8 bytes path loses nothing the text path
        // keeps.
        Assert.Equal(json, BehaviorRuleLoader.ToJson(again));
    }

    [Theory]
    [InlineData("\"P3\"", RulePriority.P3)]
    [InlineData("3", RulePriority.P3)]
    public void Priority_reads_by_name_or_number(string priority, RulePriority expected)
    {
        Assert.Equal(expected, BehaviorRuleLoader.FromJson(Rule("""["FaceAway"]""", priority)).Priority);
    }

    /// <summary>
    /// Each case breaks one rule: an empty state name, a number, an empty anyOf, an anyOf that is
    /// not an array, and a minDurMs given as a string.
    /// </summary>
    [Theory]
    [InlineData("""[""]""")]
    [InlineData("""[42]""")]
    [InlineData("""[{ "anyOf": [] }]""")]
    [InlineData("""[{ "anyOf": "LookDown" }]""")]
    [InlineData("""[{ "anyOf": ["LookDown"], "minDurMs": "800" }]""")]
    public void Malformed_state_sequence_elements_are_rejected(string sequence)
    {
        Assert.Throws<JsonException>(() => BehaviorRuleLoader.FromJson(Rule(sequence)));
    }

    [Theory]
    [InlineData("null")]
    [InlineData("")]
    public void Non_documents_are_rejected(string text)
    {
        Assert.Throws<JsonException>(() => BehaviorRuleLoader.FromUtf8Bytes(Encoding.UTF8.GetBytes(text)));
    }
}
