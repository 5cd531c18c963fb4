namespace AlvaTo.Student.UI.Checkin.Stylus;

/// <summary>Rules of the pen step: what counts as a sample and when the step moves on.</summary>
public static class StylusCapturePolicy
{
    /// <summary>Samples after which the step moves on by itself.</summary>
    public const int TargetSampleCount = 120;

    /// <summary>The step stays at least this long before moving on by itself.</summary>
    public static readonly TimeSpan MinimumDuration = TimeSpan.FromSeconds(3);

    /// <summary>A pen is optional, so Next is open with any number of samples.</summary>
    public static bool CanAdvance(int sampleCount) => sampleCount >= 0;

    public static bool ShouldAutoAdvance(int sampleCount, TimeSpan elapsed) =>
        sampleCount >= TargetSampleCount && elapsed >= MinimumDuration;

    /// <summary>Only a pen touching the surface counts.</summary>
    public static bool CountsAsSample(bool penInContact) => penInContact;

    /// <summary>Clamps WPF's pressure factor to 0..1; NaN counts as 0.</summary>
    public static double NormalizePressure(double pressureFactor) =>
        double.IsNaN(pressureFactor) ? 0 : Math.Clamp(pressureFactor, 0, 1);

    /// <summary>Distance over time in px/ms; no elapsed time gives 0.</summary>
    public static double Velocity(double distance, double elapsedMs) =>
        elapsedMs > 0 && double.IsFinite(distance) ? distance / elapsedMs : 0;
}
