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
    Completed,
}
