/*
 * Decides which text fields each check-in step shows and whether the values entered so far let the
 * student move on. For maps a step to an input spec, which sets whether the primary field is
 * shown, its label, whether the secondary field is shown, and its label. RequiresInput, CanAdvance
 * and BlockedHint all build on For. BlockedHint runs CanAdvance first, so a hint appears only when
 * advancing is refused.
 */
namespace AlvaTo.Student.UI.Checkin;
public static class CheckinInputPolicy
{
    public const int MinimumLength = 2;
    public const int ClassMinimumLength = 1;
    public const string TypingPrompt = "집중해서 끝까지 최선을 다하겠습니다";

    public static CheckinInputSpec For(CheckinStep step) => step switch
    {
        CheckinStep.Name => new(true, "이름", false, ""),
        CheckinStep.School => new(true, "학교 이름 (예: 새봄초등학교)", true, "학년·반 (예: 3학년 2반)"),
        CheckinStep.Typing => new(true, TypingPrompt, false, ""),
        _ => new(false, "", false, "")
    };

    public static bool RequiresInput(CheckinStep step) => For(step).ShowPrimary;

    public static bool CanAdvance(CheckinStep step, string primary, string? secondary)
    {
        // Typing ignores the length rules: the trimmed text must equal the prompt exactly, with an
        // ordinal comparison, so spacing and punctuation inside it count.
        if (step == CheckinStep.Typing)
            return MatchesTypingPrompt(primary);

        var spec = For(step);
        if (!spec.ShowPrimary) return true;
        if (!IsLongEnough(primary, MinimumLength)) return false;
        if (spec.ShowSecondary && !IsLongEnough(secondary, ClassMinimumLength)) return false;
        return true;
    }

    public static bool MatchesTypingPrompt(string? typed) =>
        string.Equals(typed?.Trim(), TypingPrompt, StringComparison.Ordinal);

    public static string? BlockedHint(CheckinStep step, string primary, string? secondary)
    {
        if (CanAdvance(step, primary, secondary)) return null;
        if (step == CheckinStep.Typing) return "문장을 그대로 입력해 주세요.";
        // The one-character class hint is chosen only once the primary already passes. For
        // example, primary "ab" with an empty secondary gives the class hint, while primary "a"
        // gives the two-character hint whatever the secondary holds.
        return For(step).ShowSecondary && !IsLongEnough(secondary, ClassMinimumLength) && IsLongEnough(primary, MinimumLength)
            ? $"{ClassMinimumLength}글자 이상 입력해 주세요."
            : $"{MinimumLength}글자 이상 입력해 주세요.";
    }

    /// <summary>
    /// Length is counted after trimming, so "  a " counts as one character.
    /// </summary>
    private static bool IsLongEnough(string? value, int required) =>
        !string.IsNullOrWhiteSpace(value) && value.Trim().Length >= required;
}
