namespace AlvaTo.Service.ScreenShare;

/// <summary>
/// 감독 모드 진입 시 계산된 카메라와 마이크의 요청 의도와 활성 의도입니다.
/// </summary>
internal readonly record struct ScreenShareProctoringDesiredMediaIntent(
    bool RequestedCamera,
    bool RequestedMicrophone,
    bool EnableCamera,
    bool EnableMicrophone);

/// <summary>
/// 감독 모드 진입 때 카메라와 마이크 의도가 섞이지 않도록 계산합니다.
/// </summary>
internal static class ScreenShareProctoringDesiredMediaPolicy
{
    /// <summary>
    /// 실제 감독 모드 진입 시점에 요청 의도와 활성 의도를 함께 계산합니다.
    ///
    /// 이전 모드에 들어 있던 감독 미디어 의도는 다음 감독 세션의 요청 의도로
    /// 승격하면 안 됩니다. 반대로 이미 감독 모드인 상태를 중복 진입 처리할 때는
    /// 같은 세션 안의 선택을 보존해야 합니다.
    /// </summary>
    public static ScreenShareProctoringDesiredMediaIntent ResolveForPolicyEntry(
        ScreenShareMode previousDesiredMode,
        bool previousRequestedCamera,
        bool previousRequestedMicrophone,
        bool previousEnableCamera,
        bool previousEnableMicrophone,
        bool consentAllowsCamera,
        bool consentAllowsMicrophone)
    {
        var alreadyProctoring =
            previousDesiredMode == ScreenShareMode.Proctoring;

        // The camera choice carries over only within the same proctoring session. A fresh entry
        // never requests the camera.
        var requestedCamera =
            alreadyProctoring && previousRequestedCamera;

        // On a fresh entry the microphone is requested by default. The earlier choice is kept only
        // when already proctoring.
        var requestedMicrophone =
            !alreadyProctoring || previousRequestedMicrophone;

        var enableCamera =
            alreadyProctoring
            && previousEnableCamera
            && consentAllowsCamera;

        // Consent gates both enable flags, so a device stays off without consent even while its
        // requested flag is true.
        var enableMicrophone =
            (!alreadyProctoring || previousEnableMicrophone)
            && consentAllowsMicrophone;

        return new ScreenShareProctoringDesiredMediaIntent(
            requestedCamera,
            requestedMicrophone,
            enableCamera,
            enableMicrophone);
    }
}
