namespace AlvaTo.Student.UI.Checkin.Sensors;

/// <summary>
/// 얼굴 한 장에서 뽑은 관측값 묶음이다.
/// </summary>
/// <param name="IrisX">홍채 가로 0~1(0.5 = 시선 가운데).</param>
/// <param name="IrisY">홍채 세로 0~1.</param>
/// <param name="YawDegrees">고개 좌우 각도.</param>
/// <param name="PitchDegrees">고개 상하 각도.</param>
public readonly record struct FaceObservation(
    double IrisX,
    double IrisY,
    double YawDegrees,
    double PitchDegrees);
