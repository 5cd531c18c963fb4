/*
 * Lists the four outcomes a display check can report.
 */
namespace AlvaTo.Student.UI.Checkin;

public enum DisplayCheckOutcome
{
    Ok,
    Requesting,
    Blocked,
    Fallback,
}
