namespace AlvaTo.Student.UI.Checkin.Sensors;

/// <summary>Classifies Media Foundation and audio HRESULTs into device states.</summary>
public static class CameraErrorMapper
{
    private const int AccessDenied = unchecked((int)0x80070005);
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int Busy = unchecked((int)0x800700AA);
    private const int ElementNotFound = unchecked((int)0x80070490);
    private const int FileNotFound = unchecked((int)0x80070002);
    private const int HardwareStartFailed = unchecked((int)0xC00D3704);
    private const int VideoDevicePreempted = unchecked((int)0xC00D3EA2);
    private const int AudioDeviceInvalidated = unchecked((int)0x88890004);
    private const int AudioDeviceInUse = unchecked((int)0x8889000A);

    /// <summary>Unknown for every code not listed.</summary>
    public static DeviceAvailability FromHResult(int hresult) => hresult switch
    {
        AccessDenied => DeviceAvailability.Denied,
        SharingViolation or Busy or HardwareStartFailed or VideoDevicePreempted or AudioDeviceInUse => DeviceAvailability.InUse,
        ElementNotFound or FileNotFound or AudioDeviceInvalidated => DeviceAvailability.NoDevice,
        _ => DeviceAvailability.Unknown,
    };
}
