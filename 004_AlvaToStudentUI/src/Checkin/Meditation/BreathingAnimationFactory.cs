/*
 * Builds one storyboard that repeats forever, scaling a circle evenly between its rest and peak
 * sizes while its opacity rises and falls in step, timed by MeditationPolicy. Targets are found by
 * name, so the storyboard must be begun where BreathingScale and BreathingCircle are registered.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AlvaTo.Student.UI.Checkin.Meditation;

internal static class BreathingAnimationFactory
{
    public const string ScaleTargetName = "BreathingScale";
    public const string CircleTargetName = "BreathingCircle";

    public static Storyboard Build()
    {
        var storyboard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
        // 원형 전체의 reflow 없이 scale·opacity 경로만 한 호흡 주기(들숨+날숨)에 맞게 구동한다.
        double rest = MeditationPolicy.BreathingScaleRest, peak = MeditationPolicy.BreathingScalePeak;
        // ScaleX and ScaleY get identical frames, so the circle keeps its shape as it grows and
        // shrinks.
        AddCycle(storyboard, ScaleTargetName, ScaleTransform.ScaleXProperty, rest, peak);
        AddCycle(storyboard, ScaleTargetName, ScaleTransform.ScaleYProperty, rest, peak);
        // Opacity runs from OpacityForScale(0.72) = 0.45 up to OpacityForScale(1.0) = 0.73.
        AddCycle(storyboard, CircleTargetName, UIElement.OpacityProperty,
            MeditationPolicy.OpacityForScale(rest), MeditationPolicy.OpacityForScale(peak));
        return storyboard;
    }

    private static void AddCycle(
        Storyboard storyboard,
        string targetName,
        DependencyProperty property,
        double rest,
        double peak)
    {
        // Frames at 0 s (rest), 4 s (peak) and 10 s (rest); the last key time sets each child's
        // length, so all three children stay in sync on every repeat.
        var animation = new DoubleAnimationUsingKeyFrames();
        animation.KeyFrames.Add(Frame(rest, TimeSpan.Zero));
        animation.KeyFrames.Add(Frame(peak, MeditationPolicy.InhaleDuration));
        animation.KeyFrames.Add(Frame(rest, MeditationPolicy.BreathingCycle));
        Storyboard.SetTargetName(animation, targetName);
        Storyboard.SetTargetProperty(animation, new PropertyPath(property));
        storyboard.Children.Add(animation);
    }

    private static EasingDoubleKeyFrame Frame(double value, TimeSpan time)
        => new(value, KeyTime.FromTimeSpan(time))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
        };
}
