/*
 * Shared tuning values for gaze calibration: target placement in a normalized 0–1 screen square,
 * fit and validation point counts, timing windows, and fit thresholds.
 */
namespace AlvaTo.Student.UI.Checkin.Gaze
{
    public static class GazeCalibrationConstants
    {
        /// <summary>
        /// Points keep at least 0.08 from every edge, leaving a usable span of 1 − 2 × 0.08 = 0.84.
        /// </summary>
        public const double PointMargin = 0.08;
        public const double MinPointDistance = 0.18;
        public const int FitPointCount = 7;
        public const int ValidationPointCount = 3;
        public static readonly TimeSpan PostClickSampleWindow = TimeSpan.FromMilliseconds(400);
        public static readonly TimeSpan ClickTimeout = TimeSpan.FromSeconds(30);

        public const double HeadStabilityDegrees = 8.0;

        public const double RmseThreshold = 0.25;

        public const int MinimumFitSamples = 6;

        // 원소점 이하의 설계행렬에서 정규화가 단일 계수를 대표하지 않도록 아주 작은 값만 사용한다.
        public const double RegularizationLambda = 1e-6;
    }
}
