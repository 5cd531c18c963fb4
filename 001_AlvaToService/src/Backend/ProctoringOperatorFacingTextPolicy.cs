/*
 * Normalizes process names, sensor details and behavior labels before they are shown to operators.
 * Every path hands text to CompactText.Normalize with MaxTextLength, and most also pass through
 * NeutralizeTeacherFacingTerms, which swaps accusatory or clinical wording for neutral tokens.
 * Known behavior states get fixed labels, and other states are converted to snake_case.
 * Observation label lists are deduplicated and capped.
 */
namespace AlvaTo.Service.Backend;

internal static class ProctoringOperatorFacingTextPolicy
{
    public const int MaxTextLength = 120;
    public const int BehaviorObservationLabelMaxCount = 8;

    public static string NormalizeProcessName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        // Quotes are stripped and backslashes become slashes so that Path.GetFileName takes the
        // last segment on any platform; a quoted C:\Tools\app.exe becomes app.exe.
        var trimmed = value.Trim().Trim('"');
        var fileName = Path.GetFileName(trimmed.Replace('\\', '/'));
        return NormalizeText(fileName, "unknown");
    }

    public static string NormalizeContextProcessName(string? value)
    {
        // Neutral wording is applied after the file name is taken, so "cheatsheet.exe" reads
        // "reviewsheet.exe".
        return NeutralizeTeacherFacingTerms(NormalizeProcessName(value));
    }

    public static string? NormalizeNativeSensorDetailText(string? value)
    {
        var normalized = NormalizeText(value);
        // Null stays null here so the overload below can substitute its fallback.
        return normalized is null ? null : NeutralizeTeacherFacingTerms(normalized);
    }

    public static string? NormalizeNativeSensorDetailText(string? value, string fallback)
    {
        return NormalizeNativeSensorDetailText(value) ?? fallback;
    }

    public static string? NormalizeText(string? value)
    {
        return AlvaTo.Common.Text.CompactText.Normalize(value, MaxTextLength);
    }

    public static string NormalizeText(string? value, string fallback)
    {
        return NormalizeText(value) ?? fallback;
    }

    public static string[] LimitBehaviorObservationLabels(IEnumerable<string> labels)
    {
        ArgumentNullException.ThrowIfNull(labels);

        var normalized = new List<string>(BehaviorObservationLabelMaxCount);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var label in labels)
        {
            // Deduplication happens after normalization, so labels that differ only in case,
            // neutralize to the same text, or collapse to "unknown" count once.
            var safeLabel = NormalizeBehaviorObservationLabel(label);
            if (!seen.Add(safeLabel))
            {
                continue;
            }

            normalized.Add(safeLabel);
            // Reading stops after eight unique labels, and later input is never enumerated.
            if (normalized.Count >= BehaviorObservationLabelMaxCount)
            {
                break;
            }
        }

        return normalized.ToArray();
    }

    public static string NormalizeBehaviorObservationToken(string? value)
    {
        var normalized = NormalizeText(value);
        if (normalized is null)
        {
            return "unknown";
        }

        // The text is normalized again after replacement, because substitutions such as "adhd" to
        // "attention_variability" lengthen it.
        return NormalizeText(NeutralizeTeacherFacingTerms(normalized), "unknown");
    }

    public static string NormalizeBehaviorStateLabel(string state)
    {
        // Known names, matched case-sensitively, map to fixed labels, so "SuspiciousHotkey" gives
        // "hotkey_observed". Any other name goes to ToSnakeCase, so "SuspiciousGlance" gives
        // "observed_glance".
        return state switch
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
    }

    /// <summary>
    /// Each uppercase letter after the first starts a new word, and spaces, hyphens, underscores
    /// and dots become separators. Example: "FocusLost-Window" gives "focus_lost_window".
    /// Consecutive capitals split per letter, so "URLOpen" gives "u_r_l_open".
    /// </summary>
    private static string ToSnakeCase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        var buffer = new List<char>(value.Length + 8);
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if (char.IsWhiteSpace(ch) || ch == '-' || ch == '_' || ch == '.')
            {
                AddSeparator(buffer);
                continue;
            }

            if (char.IsUpper(ch) && i > 0)
            {
                AddSeparator(buffer);
            }

            buffer.Add(char.ToLowerInvariant(ch));
        }

        // Input made only of separators leaves the buffer empty and yields "unknown"; a trailing
        // separator is trimmed.
        return buffer.Count == 0
            ? "unknown"
            : NormalizeText(NeutralizeTeacherFacingTerms(new string([.. buffer]).Trim('_')), "unknown");
    }

    private static string NormalizeBehaviorObservationLabel(string value)
    {
        var safeLabel = NormalizeBehaviorObservationToken(value);
        return NormalizeText(safeLabel, "unknown");
    }

    private static string NeutralizeTeacherFacingTerms(string label)
    {
        // Longer forms are replaced before their stems; otherwise "suspected" would become
        // "observeded", "cheating" would become "reviewing" and "depression" would become
        // "mood_signalion". Matching is on substrings and ignores case, so terms inside longer
        // words are replaced too. The Korean-script terms are replaced with the same set of
        // neutral tokens.
        return label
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
            .Replace("disorder", "pattern", StringComparison.OrdinalIgnoreCase)
            .Replace("의심", "observed", StringComparison.OrdinalIgnoreCase)
            .Replace("부정행위", "review", StringComparison.OrdinalIgnoreCase)
            .Replace("위반", "review", StringComparison.OrdinalIgnoreCase)
            .Replace("치팅", "review", StringComparison.OrdinalIgnoreCase)
            .Replace("진단", "screening", StringComparison.OrdinalIgnoreCase)
            .Replace("불안", "stress_signal", StringComparison.OrdinalIgnoreCase)
            .Replace("우울", "mood_signal", StringComparison.OrdinalIgnoreCase);
    }

    private static void AddSeparator(List<char> buffer)
    {
        // Skips the underscore at the start and after another underscore, so separators never lead
        // or repeat.
        if (buffer.Count > 0 && buffer[^1] != '_')
        {
            buffer.Add('_');
        }
    }
}
