namespace AlvaTo.Student.UI.Checkin.Sensors;

/// <summary>
/// 사진 확인 화면의 카메라 준비와 재시도 판단.
/// 장치 조회와 UI 표시를 피하고 프레임 수명 규칙만 분리했다.
/// </summary>
public static class PhotoPreviewPolicy
{
    /// <summary>
    /// Once at least one frame has arrived, silence of two seconds or more blocks capture and
    /// triggers a retry.
    /// </summary>
    private static readonly TimeSpan FrameTimeout = TimeSpan.FromSeconds(2);

    // 카메라 시작에서 첫 프레임까지 두 초를 넘길 수 있다. 어떤 프레임도 없는 시도만
    // 별도 확인 시한까지 기다리고, 한 번이라도 프레임을 받은 카메라의 무음은 기존
    // 프레임 시한대로 재시도한다.
    private static readonly TimeSpan FirstFrameTimeout = TimeSpan.FromSeconds(8);

    /// <summary>사진 확인 화면에서 촬영 버튼을 사용할 수 있는지 본다.</summary>
    /// <param name="isRunning">화면 갱신이 켜져 있는지 여부.</param>
    /// <param name="frameAge">마지막 프레임 경과 시간.</param>
    /// <returns>가능하면 참이다.</returns>
    public static bool CanCapture(bool isRunning, TimeSpan? frameAge) =>
        isRunning &&
        frameAge is { } age &&
        age >= TimeSpan.Zero &&
        age < FrameTimeout;

    /// <summary>카메라 준비 뒤 영상이 오지 않을 때 다시 시작한다.</summary>
    /// <param name="isRunning">갱신 상태.</param>
    /// <param name="availability">장치 준비 상태.</param>
    /// <param name="preparationElapsed">다시 시도 준비에 걸린 시간.</param>
    /// <param name="frameAge">마지막 프레임 경과 시간.</param>
    /// <returns>재시도가 필요하면 참이다.</returns>
    public static bool NeedsRetry(
        bool isRunning,
        DeviceAvailability availability,
        TimeSpan preparationElapsed,
        TimeSpan? frameAge)
    {
        // Unknown 은 조회 실패와 예기치 못한 오류를 담으므로 장치가 없다고 확정하지 않고
        // 갱신 중일 때와 같이 프레임 시한으로 판단한다.
        if (isRunning || availability == DeviceAvailability.Unknown)
        {
            // Example: if no frame has arrived yet and 5 seconds have passed, keep waiting. At 8
            // seconds, retry. If the last frame is 2.5 seconds old, retry at once.
            return frameAge is { } age
                ? age >= FrameTimeout
                : preparationElapsed >= FirstFrameTimeout;
        }
        // When the preview is not running and the device state is known (for example no device or
        // a mapped error), retry immediately without waiting on any timeout.
        return true;
    }
}
