namespace AlvaTo.Student.UI.Checkin.Stylus;

/// <summary>One pen sample: pressure in 0..1 and speed in px/ms since the previous sample.</summary>
public sealed record StylusSample(double Pressure, double Velocity);
