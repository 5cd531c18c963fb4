namespace AlvaTo.Student.UI.Checkin;

/// <summary>
/// Check-in wizard steps, with Completed as the last value.
/// </summary>
public enum CheckinStep
{
    Display,
    CameraWait,
    Greeting,
    Name,
    School,
    Typing,
    Gaze,
    HeadPose,
    Stylus,
    Voice,
    Seat,
    ScreenShare,
    Meditation,
    /// <summary>Camera refused; saved as done so a restore does not reopen the camera steps.</summary>
    CameraDenied,
    /// <summary>Camera put off; saved as done like CameraDenied.</summary>
    CameraLater,
    Completed,
}
