namespace AlvaTo.Student.UI.Checkin.Sensors;

/// <summary>One top-down Bgra32 camera frame: Width x Height pixels, four bytes each.</summary>
public sealed record CameraFrame(byte[] Pixels, int Width, int Height);
