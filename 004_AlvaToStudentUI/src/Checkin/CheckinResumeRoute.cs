/*
 * Holds the entry step, the step after the camera, and an optional step after the photo.
 */
namespace AlvaTo.Student.UI.Checkin;

public sealed record CheckinResumeRoute(
    CheckinStep EntryStep,
    CheckinStep AfterCamera,
    CheckinStep? AfterPhoto);
