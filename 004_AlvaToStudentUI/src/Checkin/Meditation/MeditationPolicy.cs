/*
 * Holds the breathing guide's timing, sizing and wording rules as pure functions of culture, phase
 * and elapsed time. Korean cultures start in the video phase and all others in breathing.
 * Breathing moves to waiting once 8 seconds have passed, and progress and prompts are derived from
 * the elapsed time.
 */
using System.Globalization;

namespace AlvaTo.Student.UI.Checkin.Meditation;

/// <summary>
/// Pure policy for the pre-check-in breathing guide. It intentionally has no WPF, Win32, or
/// persistence references and uses caller-supplied cultures/ordinals only.
/// </summary>
public static class MeditationPolicy
{
    public static readonly TimeSpan MinimumBreathingDuration = TimeSpan.FromSeconds(8);

    public static readonly TimeSpan RollingPublishInterval = TimeSpan.FromMinutes(1);

    public const int MinimumVoiceSamples = 10;
    public const double BreathingScaleRest = 0.72;
    public const double BreathingScalePeak = 1.0;
    public const double BreathingOpacityRest = 0.45;
    public static readonly TimeSpan InhaleDuration = TimeSpan.FromSeconds(4);
    public static readonly TimeSpan ExhaleDuration = TimeSpan.FromSeconds(6);
    public static TimeSpan BreathingCycle => InhaleDuration + ExhaleDuration;
    public const string InhalePrompt = "숨을 천천히 들이쉬세요";
    public const string ExhalePrompt = "천천히 내쉬세요";

    /// <summary>
    /// Opacity tracks scale one to one from its rest value: scale 0.72 gives 0.45 and scale 1.0
    /// gives 0.73.
    /// </summary>
    public static double OpacityForScale(double scale) => BreathingOpacityRest + (scale - BreathingScaleRest);

    /// <summary>
    /// Checks the two-letter language code first, then falls back to a culture name starting with
    /// "ko". A null culture gives false.
    /// </summary>
    public static bool CanPlayVideo(CultureInfo? culture)
    {
        var iso = culture?.TwoLetterISOLanguageName;
        if (!string.IsNullOrWhiteSpace(iso)
            && (iso.Equals("ko", StringComparison.OrdinalIgnoreCase)
                || iso.Equals("kor", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        var name = culture?.Name;
        return !string.IsNullOrWhiteSpace(name)
            && name.StartsWith("ko", StringComparison.OrdinalIgnoreCase);
    }

    public static MeditationPhase InitialPhase(CultureInfo? culture)
        => CanPlayVideo(culture) ? MeditationPhase.Video : MeditationPhase.Breathing;

    public static MeditationPhase BreathingPhaseAfter(TimeSpan elapsed)
        => elapsed >= MinimumBreathingDuration ? MeditationPhase.Waiting : MeditationPhase.Breathing;

    public static bool ShowsProgress(MeditationPhase phase) => phase == MeditationPhase.Breathing;

    /// <summary>
    /// Gives elapsed time over the 8-second minimum, clamped to 0..1, so 4 s gives 0.5 and 10 s
    /// gives 1. Phases other than breathing give 0.
    /// </summary>
    public static double ProgressRatio(MeditationPhase phase, TimeSpan elapsed, int voiceSampleCount)
    {
        if (phase != MeditationPhase.Breathing) { return 0; }

        if (MinimumBreathingDuration <= TimeSpan.Zero) { return 1; }

        return Math.Clamp(
            elapsed.TotalMilliseconds / MinimumBreathingDuration.TotalMilliseconds,
            0,
            1);
    }

    public static bool IsReady(TimeSpan elapsed, int voiceSampleCount)
        => elapsed >= MinimumBreathingDuration;

    public static bool HasEnoughVoiceSamples(int sampleCount) => sampleCount >= MinimumVoiceSamples;

    /// <summary>
    /// Takes elapsed modulo the 10-second cycle and counts the first 4 seconds as inhaling: 13 s
    /// maps to 3 s (inhale), 27 s maps to 7 s (exhale).
    /// </summary>
    public static bool IsInhaling(TimeSpan elapsed)
    {
        var cycleTicks = BreathingCycle.Ticks;
        var phaseTicks = elapsed.Ticks % cycleTicks;
        // A negative elapsed leaves a negative remainder, so it is shifted into range: -2 s
        // becomes 8 s, which is exhaling.
        if (phaseTicks < 0) { phaseTicks += cycleTicks; }
        return phaseTicks < InhaleDuration.Ticks;
    }

    public static string PromptFor(MeditationPhase phase) => PromptFor(phase, TimeSpan.Zero);

    /// <summary>
    /// Waiting, and any other phase, gets the ready-and-waiting text.
    /// </summary>
    public static string PromptFor(MeditationPhase phase, TimeSpan elapsed) => phase switch
    {
        MeditationPhase.Video => "잠시 영상을 보며 준비해 주세요",
        MeditationPhase.Breathing => IsInhaling(elapsed) ? InhalePrompt : ExhalePrompt,
        _ => "준비가 끝났습니다. 시작을 기다리는 중이에요",
    };
}
