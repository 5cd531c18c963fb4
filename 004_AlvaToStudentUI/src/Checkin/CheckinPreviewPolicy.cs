/*
 * Marks which check-in steps need the live camera preview; only CameraWait and Greeting do.
 */
namespace AlvaTo.Student.UI.Checkin;

public static class CheckinPreviewPolicy
{
    public static bool NeedsPreview(CheckinStep step) => step switch
    {
        CheckinStep.CameraWait => true,
        CheckinStep.Greeting => true,
        CheckinStep.HeadPose => false,
        _ => false
    };
}
