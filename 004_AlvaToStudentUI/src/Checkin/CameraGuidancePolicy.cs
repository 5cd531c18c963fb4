using AlvaTo.Student.UI.Checkin.Sensors;

namespace AlvaTo.Student.UI.Checkin;

/// <summary>
/// What the student sees about a camera or microphone state, and how that state is reported to
/// the service ("granted", "denied" or "pending").
/// </summary>
public static class CameraGuidancePolicy
{
    /// <summary>Only a ready device lets the flow continue.</summary>
    public static bool CanProceed(DeviceAvailability availability) => availability == DeviceAvailability.Ready;

    /// <summary>Only a privacy denial is fixed in the Windows settings page.</summary>
    public static bool ShowsSettingsButton(DeviceAvailability availability) => availability == DeviceAvailability.Denied;

    public static string ToPermissionState(DeviceAvailability availability) => availability switch
    {
        DeviceAvailability.Ready => "granted",
        DeviceAvailability.Denied => "denied",
        _ => "pending",
    };

    /// <summary>Title and body for the given state.</summary>
    public static (string Title, string Body) For(DeviceAvailability availability) => availability switch
    {
        DeviceAvailability.Ready => ("장치가 준비되었어요", "다음 단계로 진행해 주세요."),
        DeviceAvailability.NoDevice => ("장치를 찾지 못했어요", "장치를 연결한 뒤 '다시 확인'을 눌러 주세요."),
        DeviceAvailability.Denied => ("장치 사용 권한이 꺼져 있어요", "Windows 설정에서 이 앱의 사용 권한을 켠 뒤 '다시 확인'을 눌러 주세요."),
        DeviceAvailability.InUse => ("다른 앱이 장치를 쓰고 있어요", "장치를 쓰는 다른 앱을 닫은 뒤 '다시 확인'을 눌러 주세요."),
        _ => ("장치 상태를 확인하지 못했어요", "잠시 후 '다시 확인'을 눌러 주세요. 계속 어려우면 감독 선생님께 알려 주세요."),
    };
}
