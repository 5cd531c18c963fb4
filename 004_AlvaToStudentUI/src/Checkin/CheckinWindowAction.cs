/*
 * Lists what can happen to the check-in window: nothing, open or close.
 */
namespace AlvaTo.Student.UI.Checkin;

public enum CheckinWindowAction
{
    None,
    Open,
    Close,
}
