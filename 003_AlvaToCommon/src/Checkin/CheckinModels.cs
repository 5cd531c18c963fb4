/*
INPUT  : 체크인의 불변 요청, 검증 결과, 사진 상태, 보정 수락 상태 값.
OUTPUT : 전송, OCR, UI, 테스트가 공유하는 명시적 체크인 DTO.
EFFECT : 사진 전송과 보정 수락 성공을 분리하고 별도 record 파일 생성을 요구하지 않는다.
*/
namespace AlvaTo.Common.Checkin;

public sealed record CheckinCalibrationMetric(
    string Channel,
    string MetricName,
    string Unit,
    double Median,
    double Mad,
    int SampleCount);

public sealed record CheckinSubmission(
    string SessionId,
    string ClientId,
    string DeviceId,
    DateTimeOffset CalibratedAt,
    IReadOnlyList<CheckinCalibrationMetric> Metrics,
    string IdentityPhotoBase64);

public sealed record CheckinSubmissionResult(
    bool PhotoOk,
    string PhotoStatus,
    bool CalibrationAccepted,
    string CalibrationStatus,
    IReadOnlyList<string> AcceptedChannels);

/// <summary>
/// RuntimeVersion defaults when omitted.
/// </summary>
public sealed record CheckinCalibrationSnapshot(
    int Version,
    string AlgorithmId,
    string PolicyVersion,
    string SessionId,
    string ClientId,
    string DeviceId,
    DateTimeOffset CalibratedAt,
    IReadOnlyList<CheckinCalibrationMetric> Metrics,
    string RuntimeVersion = "native-normalized-pcm-rms-v1");

public static class CheckinSubmissionRecoveryPolicy
{
    /// <summary>
    /// A new photo is needed only when the server has not accepted one and no transient photo is
    /// held to resend.
    /// </summary>
    public static bool RequiresPhotoCapture(bool photoAccepted, bool hasTransientPhoto)
    {
        return !photoAccepted && !hasTransientPhoto;
    }

    public static bool RequiresRemeasurement(CheckinSubmissionResult result)
    {
        // Only these four status strings force a new measurement; any other value, including an
        // unrecognized or empty status, leaves the existing calibration in place. The comparison
        // is exact and case-sensitive.
        return result.CalibrationStatus is "device_mismatch" or "device_changed" or "invalid_metrics" or "calibration_changed";
    }
}
