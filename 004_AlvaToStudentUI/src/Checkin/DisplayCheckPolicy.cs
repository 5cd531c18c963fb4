namespace AlvaTo.Student.UI.Checkin;

/// <summary>
/// The display step's verdict from the number of monitors Windows reports.
/// </summary>
public static class DisplayCheckPolicy
{
    /// <summary>
    /// One monitor is Ok; more is Requesting at first and Blocked after a recheck; zero or fewer
    /// (enumeration failed) is Fallback.
    /// </summary>
    public static DisplayCheckOutcome Evaluate(int monitorCount, bool retried) => monitorCount switch
    {
        1 => DisplayCheckOutcome.Ok,
        > 1 => retried ? DisplayCheckOutcome.Blocked : DisplayCheckOutcome.Requesting,
        _ => DisplayCheckOutcome.Fallback,
    };

    /// <summary>Ok, or Fallback when the layout cannot be checked, lets the student continue.</summary>
    public static bool CanAdvance(DisplayCheckOutcome outcome) =>
        outcome is DisplayCheckOutcome.Ok or DisplayCheckOutcome.Fallback;
}
