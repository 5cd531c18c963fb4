namespace AlvaTo.Student.UI.Checkin.Sensors;

/// <summary>What the driver can answer about the student's camera.</summary>
public enum DeviceAvailability
{
    Ready,
    NoDevice,
    Denied,
    InUse,
    /// <summary>
    /// Unknown covers any answer that fits none of the other states.
    /// </summary>
    Unknown,
}

public interface ICameraDeviceProbe
{
    DeviceAvailability Probe();
}
