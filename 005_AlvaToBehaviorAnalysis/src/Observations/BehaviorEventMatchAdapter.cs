/*
 * Wraps a DSL pattern match as a behavior event whose Payload is rebuilt as camelCase JSON on
 * every read. ToObservationPayload turns the matched state and signal lists into at most eight
 * compacted labels each and rewrites some terms through NeutralizeTeacherFacingTerms. It also
 * builds a context summary from the first alternative-explanation entry that carries the
 * "contextSnapshot:" prefix. That snapshot is read with case-tolerant property lookup into an
 * average gaze direction and two process-name lists, each capped at five distinct names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlvaTo.BehaviorAnalysis.Dsl;
using AlvaTo.Common.Interfaces.Events;
using AlvaTo.Common.Text;

namespace AlvaTo.BehaviorAnalysis.Observations;

/// <summary>
/// DSL 패턴 매칭 결과를 공유 행동 관찰 이벤트로 감싼다.
/// </summary>
public sealed record BehaviorEventMatchAdapter(BehaviorEventMatch Match) : IBehaviorEvent
{
    /// <summary>
    /// WhenWritingNull drops a null ContextSummary or DominantGazeDirection from the JSON entirely,
    /// so consumers see a missing key rather than a null value.
    /// </summary>
    private static readonly JsonSerializerOptions s_payloadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Written into every payload as the schemaVersion field.
    /// </summary>
    private const int PayloadSchemaVersion = 1;
    /// <summary>
    /// Caps the matched state array and the signal array separately; entries past the eighth are
    /// dropped without any marker.
    /// </summary>
    private const int ObservationLabelMaxCount = 8;
    /// <summary>
    /// Limits how many distinct names each process list keeps; the matching total count still
    /// includes every valid entry.
    /// </summary>
    private const int ContextProcessNameMaxCount = 5;
    /// <summary>
    /// Maximum length handed to CompactText.Normalize for each label.
    /// </summary>
    private const int ObservationLabelMaxLength = 120;
    /// <summary>
    /// Matched with ordinal, case-sensitive comparison; everything after the prefix must be a JSON
    /// document.
    /// </summary>
    private const string ContextSnapshotPrefix = "contextSnapshot:";

    /// <summary>DSL 매치 원본.</summary>
    public BehaviorEventMatch Match { get; init; } = Match;

    /// <summary>행동 관찰 이벤트 유형.</summary>
    public string EventType => "behavior.match.observation";

    /// <summary>DSL 매치 시각.</summary>
    public DateTimeOffset Timestamp => Match.Timestamp;

    /// <summary>교사용 관찰 projection JSON.</summary>
    public string Payload => JsonSerializer.Serialize(ToObservationPayload(Match), s_payloadOptions);

    /// <summary>
    /// ContextSummary is null when no entry has the snapshot prefix or when the first such entry
    /// fails to parse.
    /// </summary>
    private sealed record BehaviorMatchObservationPayload(
        int SchemaVersion,
        DateTimeOffset ObservedAt,
        string[] MatchedStateSequence,
        string[] MatchedSignalTypes,
        int PatternCount,
        BehaviorObservationContextSummary? ContextSummary);

    /// <summary>
    /// Counts are totals of valid entries, while the arrays hold at most five distinct normalized
    /// names, so a count can exceed its array length.
    /// </summary>
    private sealed record BehaviorObservationContextSummary(
        int GazeSampleCount,
        string? DominantGazeDirection,
        int ForegroundAppCount,
        string[] ForegroundApps,
        int ProcessStartCount,
        string[] ProcessStarts);

    private readonly record struct GazeSummary(int SampleCount, string? DominantDirection);

    private readonly record struct ProcessNameSummary(int TotalCount, string[] Names);

    /// <summary>
    /// PatternCount and the timestamp pass through unchanged; only the label lists and the context
    /// entries are transformed.
    /// </summary>
    private static BehaviorMatchObservationPayload ToObservationPayload(BehaviorEventMatch match) =>
        new(
            PayloadSchemaVersion,
            match.Timestamp,
            NormalizeStateSequence(match.Evidence.MatchedStateSequence),
            NormalizeSignalTypes(match.Evidence.MatchedSignalTypes),
            match.Evidence.PatternCount,
            TryCreateContextSummary(match.Evidence.AlternativeExplanations));

    /// <summary>
    /// Only the first prefixed entry is examined: both success and a parse failure return at once,
    /// so later snapshot entries are never tried.
    /// </summary>
    private static BehaviorObservationContextSummary? TryCreateContextSummary(IReadOnlyList<string> entries)
    {
        foreach (var entry in entries)
        {
            if (!entry.StartsWith(ContextSnapshotPrefix, StringComparison.Ordinal))
                continue;

            try
            {
                // Every value is read out of RootElement before the using scope ends, because
                // elements cannot be used once the document is disposed.
                using var document = JsonDocument.Parse(entry[ContextSnapshotPrefix.Length..]);
                var root = document.RootElement;
                var gazeSummary = ReadGazeSummary(root);
                var foregroundApps = ReadProcessNames(root, "foregroundApps", "process");
                var processStarts = ReadProcessNames(root, "processTree", "name");

                return new BehaviorObservationContextSummary(
                    gazeSummary.SampleCount,
                    gazeSummary.DominantDirection,
                    foregroundApps.TotalCount,
                    foregroundApps.Names,
                    processStarts.TotalCount,
                    processStarts.Names);
            }
            catch (JsonException)
            {
                // Malformed snapshot JSON yields no summary instead of making Payload throw; only
                // JsonException is caught here.
                return null;
            }
        }

        return null;
    }

    private static GazeSummary ReadGazeSummary(JsonElement root)
    {
        // A missing or non-array gazeTrace gives a zero count and a null direction, which the
        // serializer then omits.
        if (!TryGetProperty(root, "gazeTrace", out var gazeTrace) ||
            gazeTrace.ValueKind != JsonValueKind.Array)
        {
            return new GazeSummary(0, null);
        }

        var sampleCount = 0;
        double yawSum = 0;
        double pitchSum = 0;

        foreach (var sample in gazeTrace.EnumerateArray())
        {
            // A sample is counted only when both yaw and pitch are finite numbers, so incomplete
            // samples do not pull the average toward zero.
            if (!TryGetDouble(sample, "yaw", out var yaw) ||
                !TryGetDouble(sample, "pitch", out var pitch) ||
                !IsFinite(yaw) ||
                !IsFinite(pitch))
            {
                continue;
            }

            sampleCount++;
            yawSum += yaw;
            pitchSum += pitch;
        }

        if (sampleCount == 0)
            return new GazeSummary(0, null);

        // Example: yaw values 20 and 10 average to 15 and pitch values 2 and 4 average to 3; 15 is
        // not below 15, and yaw is the larger axis, so the result is "rightward".
        return new GazeSummary(sampleCount, DescribeDominantGazeDirection(yawSum / sampleCount, pitchSum / sampleCount));
    }

    private static ProcessNameSummary ReadProcessNames(JsonElement root, string collectionName, string fieldName)
    {
        // Same fallback as gaze: an absent or non-array collection gives zero and an empty array.
        if (!TryGetProperty(root, collectionName, out var collection) ||
            collection.ValueKind != JsonValueKind.Array)
        {
            return new ProcessNameSummary(0, Array.Empty<string>());
        }

        var totalCount = 0;
        var names = new List<string>(ContextProcessNameMaxCount);
        // Case-insensitive, so "Chrome.exe" and "chrome.exe" count once, and the first spelling
        // seen is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in collection.EnumerateArray())
        {
            if (!TryGetString(item, fieldName, out var value))
                continue;

            // Example: a.exe, A.exe and b.exe give a total of 3 and the names [a.exe, b.exe].
            totalCount++;
            var name = NormalizeContextProcessName(value);
            if (names.Count < ContextProcessNameMaxCount && seen.Add(name))
                names.Add(name);
        }

        return new ProcessNameSummary(totalCount, names.ToArray());
    }

    private static string NormalizeContextProcessName(string value)
    {
        // Backslashes become slashes so Path.GetFileName strips directories on any OS;
        // "\"C:\\Apps\\x.exe\"" loses its quotes and becomes "x.exe".
        var trimmed = value.Trim().Trim('"').Replace('\\', '/');
        var filename = Path.GetFileName(trimmed);
        // A path ending in a separator has an empty file name and is reported as "unknown".
        if (string.IsNullOrWhiteSpace(filename))
            return "unknown";

        return CompactObservationLabel(NeutralizeTeacherFacingTerms(filename));
    }

    /// <summary>
    /// When both averages are under 15 in magnitude the result is center. Otherwise the axis with
    /// the larger magnitude wins, and a tie goes to yaw. Positive yaw reads as rightward and
    /// positive pitch as downward.
    /// </summary>
    private static string DescribeDominantGazeDirection(double yawDeg, double pitchDeg)
    {
        var yawAbs = Math.Abs(yawDeg);
        var pitchAbs = Math.Abs(pitchDeg);
        if (yawAbs < 15 && pitchAbs < 15)
            return "center";

        if (yawAbs >= pitchAbs)
            return yawDeg >= 0 ? "rightward" : "leftward";

        return pitchDeg >= 0 ? "downward" : "upward";
    }

    /// <summary>
    /// Tries the exact-case lookup first, then scans for an ordinal case-insensitive match in
    /// document order, so "GazeTrace" still finds "gazeTrace". Non-object elements always return
    /// false.
    /// </summary>
    private static bool TryGetProperty(JsonElement root, string name, out JsonElement value)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            if (root.TryGetProperty(name, out value))
                return true;

            foreach (var property in root.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Returns false for non-string values and for blank strings; callers skip those items
    /// entirely.
    /// </summary>
    private static bool TryGetString(JsonElement root, string name, out string value)
    {
        value = string.Empty;
        if (TryGetProperty(root, name, out var property) &&
            property.ValueKind == JsonValueKind.String)
        {
            var text = property.GetString() ?? string.Empty;
            value = text;
            return !string.IsNullOrWhiteSpace(text);
        }

        return false;
    }

    /// <summary>
    /// Accepts only JSON number tokens, so a numeric string such as "12" is rejected.
    /// </summary>
    private static bool TryGetDouble(JsonElement root, string name, out double value)
    {
        value = 0;
        return TryGetProperty(root, name, out var property) &&
            property.ValueKind == JsonValueKind.Number &&
            property.TryGetDouble(out value);
    }

    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    private static string[] NormalizeStateSequence(IReadOnlyList<string> states) =>
        NormalizeObservationLabels(states, NormalizeStateLabel);

    private static string[] NormalizeSignalTypes(IReadOnlyList<string> values) =>
        NormalizeObservationLabels(values, NormalizeSignalType);

    /// <summary>
    /// Keeps input order and does no de-duplication; each value passes through the given normalizer
    /// and then CompactObservationLabel.
    /// </summary>
    private static string[] NormalizeObservationLabels(
        IReadOnlyList<string> values,
        Func<string, string> normalize)
    {
        if (values.Count == 0)
            return Array.Empty<string>();

        var normalized = new List<string>(Math.Min(values.Count, ObservationLabelMaxCount));
        foreach (var value in values)
        {
            if (normalized.Count >= ObservationLabelMaxCount)
                break;

            normalized.Add(CompactObservationLabel(normalize(value)));
        }

        return normalized.ToArray();
    }

    /// <summary>
    /// Whitespace-only input becomes "unknown"; other values keep their casing and only have their
    /// terms rewritten.
    /// </summary>
    private static string NormalizeSignalType(string value)
    {
        var trimmed = value.Trim();
        return trimmed.Length == 0
            ? "unknown"
            : NeutralizeTeacherFacingTerms(trimmed);
    }

    private static string CompactObservationLabel(string value) =>
        CompactText.Normalize(value, ObservationLabelMaxLength) ?? "unknown";

    /// <summary>
    /// Mapped names return fixed labels that skip term neutralization. Unmapped names go through
    /// ToSnakeCase, which does neutralize them.
    /// </summary>
    private static string NormalizeStateLabel(string state) =>
        state switch
        {
            "WritingNormal" => "writing_normal",
            "ThinkingUp" => "upward_gaze",
            "ThinkingDown" => "downward_gaze",
            "Returned" => "returned_to_screen",
            "LookingAround" => "horizontal_gaze",
            "LookingNeighbor" => "sustained_horizontal_gaze",
            "FaceAway" => "face_not_detected",
            "FaceHidden" => "face_obscured",
            "FacePartial" => "face_partially_visible",
            "MultiFace" => "multiple_faces_visible",
            "ObjectHeldPhone" => "phone_visible",
            "ObjectHeldWatch" => "watch_visible",
            "ObjectHeldEarbud" => "earbud_visible",
            "ObjectHeldPaper" => "paper_visible",
            "LeaveFrame" => "out_of_frame",
            "LeaveFrameRecent" => "recently_out_of_frame",
            "TypingBurst" => "typing_burst",
            "FocusLostOs" => "app_focus_lost",
            "Mumbling" => "voice_activity_without_writing_hand",
            "SuspiciousHotkey" => "hotkey_observed",
            _ => ToSnakeCase(state),
        };

    /// <summary>
    /// Each uppercase letter after the first starts a new segment, so "FaceAwayLong" becomes
    /// "face_away_long" and "HTTP" becomes "h_t_t_p". Whitespace, '-', '_' and '.' act as
    /// separators.
    /// </summary>
    private static string ToSnakeCase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "unknown";

        var buffer = new List<char>(value.Length + 8);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (char.IsWhiteSpace(c) || c is '-' or '_' or '.')
            {
                AddSeparator(buffer);
                continue;
            }

            if (char.IsUpper(c) && i > 0)
                AddSeparator(buffer);

            buffer.Add(char.ToLowerInvariant(c));
        }

        // Trimming removes a trailing underscore left by a final separator character.
        var label = new string(buffer.ToArray()).Trim('_');
        return label.Length == 0 ? "unknown" : NeutralizeTeacherFacingTerms(label);
    }

    /// <summary>
    /// Replacements run in sequence and match case-insensitively anywhere in the label, including
    /// inside longer words, so "conditional" becomes "observational". Longer forms are placed
    /// before their stems, for example "cheating" before "cheat" and "depression" before "depress".
    /// If that order is changed, "cheating" becomes "reviewing".
    /// </summary>
    private static string NeutralizeTeacherFacingTerms(string label) =>
        label
            .Replace("suspicious", "observed", StringComparison.OrdinalIgnoreCase)
            .Replace("suspected", "observed", StringComparison.OrdinalIgnoreCase)
            .Replace("suspect", "observed", StringComparison.OrdinalIgnoreCase)
            .Replace("cheating", "review", StringComparison.OrdinalIgnoreCase)
            .Replace("cheat", "review", StringComparison.OrdinalIgnoreCase)
            .Replace("clinical", "observation", StringComparison.OrdinalIgnoreCase)
            .Replace("adhd", "attention_variability", StringComparison.OrdinalIgnoreCase)
            .Replace("anxiety", "stress_signal", StringComparison.OrdinalIgnoreCase)
            .Replace("depression", "mood_signal", StringComparison.OrdinalIgnoreCase)
            .Replace("depress", "mood_signal", StringComparison.OrdinalIgnoreCase)
            .Replace("diagnostic", "screening", StringComparison.OrdinalIgnoreCase)
            .Replace("diagnosis", "screening", StringComparison.OrdinalIgnoreCase)
            .Replace("diagnosed", "screening", StringComparison.OrdinalIgnoreCase)
            .Replace("diagnosing", "screening", StringComparison.OrdinalIgnoreCase)
            .Replace("diagnose", "screening", StringComparison.OrdinalIgnoreCase)
            .Replace("disorder", "pattern", StringComparison.OrdinalIgnoreCase)
            .Replace("condition", "observation", StringComparison.OrdinalIgnoreCase)
            .Replace("illness", "health_pattern", StringComparison.OrdinalIgnoreCase)
            .Replace("disease", "health_pattern", StringComparison.OrdinalIgnoreCase)
            .Replace("risk", "review_signal", StringComparison.OrdinalIgnoreCase)
            .Replace("의심", "observed", StringComparison.OrdinalIgnoreCase)
            .Replace("부정행위", "review", StringComparison.OrdinalIgnoreCase)
            .Replace("위반", "review", StringComparison.OrdinalIgnoreCase)
            .Replace("치팅", "review", StringComparison.OrdinalIgnoreCase)
            .Replace("진단", "screening", StringComparison.OrdinalIgnoreCase)
            .Replace("불안", "stress_signal", StringComparison.OrdinalIgnoreCase)
            .Replace("우울", "mood_signal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Adds an underscore only after a non-underscore character, which collapses runs of separators
    /// and prevents a leading underscore.
    /// </summary>
    private static void AddSeparator(List<char> buffer)
    {
        if (buffer.Count > 0 && buffer[^1] != '_')
            buffer.Add('_');
    }
}
