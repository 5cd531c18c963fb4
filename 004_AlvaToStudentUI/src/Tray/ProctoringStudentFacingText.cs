/*
 * Holds student-facing fallback texts and a screen for terms that must not reach students, such as
 * misconduct accusations or health labels.
 */
namespace AlvaTo.Student.UI.Tray;

internal static class ProctoringStudentFacingText
{
    public const string TeacherMessageFallbackText =
        "Teacher message unavailable. Please ask your teacher.";
    public const string WarningFallbackText =
        "Warning unavailable. Please ask your teacher.";

    /// <summary>
    /// Mixes English and Korean terms; matching is by substring, so cheat alone already covers
    /// cheating.
    /// </summary>
    private static readonly string[] s_studentUnsafeTerms =
    {
        "violation",
        "cheating",
        "cheat",
        "suspected",
        "suspect",
        "suspicious",
        "adhd",
        "attention deficit",
        "anxiety",
        "anxious",
        "clinical",
        "depression",
        "depressed",
        "diagnose",
        "diagnosed",
        "diagnosis",
        "diagnostic",
        "hyperactivity",
        "mental health",
        "mental disorder",
        "mood disorder",
        "psychiatric",
        "부정행위",
        "위반",
        "의심",
        "치팅",
        "컨닝",
        "커닝",
        "과잉행동",
        "불안",
        "임상",
        "정신건강",
        "정신질환",
        "진단",
        "주의력결핍",
        "주의력 결핍",
        "우울",
    };

    public static bool ContainsStudentRestrictedTerm(string? text)
    {
        // Null, empty or whitespace-only text is treated as containing no restricted term.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        foreach (var term in s_studentUnsafeTerms)
        {
            // Case-insensitive ordinal substring test that returns at the first hit, so "Stop
            // CHEATING" matches through cheat.
            if (text.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
