/*
 * Turns the head-neutral calibration state into the text and button flags the check-in step shows.
 * Render chooses among in-progress guidance, a failed result that offers a retry, and a completed
 * result that allows moving on. RenderError maps an error code to a view: missing camera consent
 * lets the user retry or proceed, and any other error allows only a retry.
 */
namespace AlvaTo.Student.UI.Checkin.HeadPose
{
    using global::AlvaTo.Common.Ipc;

    public sealed record HeadNeutralStepView(
        string Hint,
        string Progress,
        bool Completed,
        bool CanRetry,
        bool CanProceed);

    public static class HeadNeutralStepPolicy
    {
        public const string CenterHint = "정면을 바라보고 그대로 있어 주세요.";
        public const string FaceLostHint = "얼굴이 화면에 선명하게 보이지 않습니다.";
        public const string LookStraightHint = "정확한 확인을 위해 정면을 바라봐 주세요.";
        public const string DoneHint = "확인이 완료되었습니다.";
        public const string InsufficientHint = "정면 자세를 확인하지 못했어요. 다시 시도해 주세요.";
        public const string ConsentHint = "카메라 분석 동의가 없어 정면 자세를 확인할 수 없어요. 다음으로 넘어가 주세요.";
        public const string UnavailableHint = "시험 준비 연결을 확인하지 못했어요. 잠시 후 다시 시도해 주세요.";
        public const string StartLabel = "시작";
        public const string RetryLabel = "다시 시도";
        public const string NextLabel = "다음";

        public static HeadNeutralStepView Render(HeadNeutralCalibrationSnapshot snapshot) {
            ArgumentNullException.ThrowIfNull(snapshot);
            // Shown as, for example, "12 / 30" for 12 of 30 target samples.
            string progress = $"{snapshot.SampleCount} / {snapshot.TargetSampleCount}";
            if (snapshot.Outcome == "in_progress") {
                // Any guidance other than "collecting" or "turned", including null, is shown as
                // the face-lost hint.
                string hint = snapshot.Guidance switch {
                    "collecting" => CenterHint,
                    "turned" => LookStraightHint,
                    _ => FaceLostHint,
                };
                return new HeadNeutralStepView(hint, progress, false, false, false);
            }

            // A finished run with no result counts as insufficient: only retry is enabled.
            if (snapshot.Result is null) {
                return new HeadNeutralStepView(InsufficientHint, progress, false, true, false);
            }

            return new HeadNeutralStepView(DoneHint, progress, true, false, true);
        }

        /// <summary>
        /// Progress is empty because no sample counts exist here; only the consent error sets
        /// CanProceed, so the user can skip this step.
        /// </summary>
        public static HeadNeutralStepView RenderError(string errorCode) {
            bool consentMissing = errorCode == "camera_consent_required";
            return new HeadNeutralStepView(
                consentMissing ? ConsentHint : UnavailableHint,
                string.Empty,
                false,
                true,
                consentMissing);
        }
    }
}
