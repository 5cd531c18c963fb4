namespace AlvaTo.Student.UI.Checkin.Gaze
{
    /// <summary>
    /// Coordinates used here are normalized screen fractions, not pixels.
    /// </summary>
    public readonly record struct GazePoint(double X, double Y);
}
