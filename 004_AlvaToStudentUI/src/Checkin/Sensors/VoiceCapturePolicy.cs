namespace AlvaTo.Student.UI.Checkin.Sensors;

/// <summary>
/// 소리 확인 화면의 시간, 신호 세기, 막대 계산 규칙을 UI 밖에 두려고 분리했다.
/// 캡처·장치 열기·상태 갱신 경로는 건드리지 않는다.
/// </summary>
public static class VoiceCapturePolicy
{
    /// <summary>소리 확인의 고정 수집 시간.</summary>
    public static readonly TimeSpan CollectionDuration = TimeSpan.FromMilliseconds(5_000);

    /// <summary>신호 세기를 미터 표시값으로 바꾸는 배율.</summary>
    public const double MeterScale = 400.0;

    /// <summary>말소리가 들린 것으로 기록에 남기는 기준.</summary>
    public const double AudibleRms = 0.02D;

    /// <summary>표본 간격.</summary>
    public static readonly TimeSpan SampleInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>예상 표본 수.</summary>
    public static int ExpectedSampleCount =>
        (int)(CollectionDuration.TotalMilliseconds / SampleInterval.TotalMilliseconds);

    /// <summary>진행률을 계산한다.</summary>
    /// <param name="elapsed">경과 시간.</param>
    /// <returns>0-100 진행률.</returns>
    public static double ProgressPercent(TimeSpan elapsed) =>
        Math.Clamp(elapsed.TotalMilliseconds / CollectionDuration.TotalMilliseconds * 100, 0, 100);

    /// <summary>신호 세기를 미터 표시값으로 변환한다.</summary>
    /// <param name="rms">RMS 신호 세기.</param>
    /// <returns>0-100 표시값.</returns>
    public static double MeterPercent(double rms) =>
        Math.Clamp(rms * MeterScale, 0, 100);

    /// <summary>표본의 RMS 신호 세기를 계산한다.</summary>
    /// <param name="samples">실수 표본.</param>
    /// <returns>RMS 신호 세기.</returns>
    public static double RootMeanSquare(ReadOnlySpan<float> samples)
    {
        // Empty input yields 0 rather than dividing by zero.
        if (samples.Length == 0)
        {
            return 0;
        }

        double sum = 0;
        foreach (float sample in samples)
        {
            // Squaring is done in double so that many float samples keep their precision when
            // summed.
            sum += (double)sample * sample;
        }

        return Math.Sqrt(sum / samples.Length);
    }

    /// <summary>말소리가 들렸는지 판정한다.</summary>
    /// <param name="samples">RMS 표본들.</param>
    /// <returns>들렸는지 여부.</returns>
    public static bool HeardAnything(IReadOnlyCollection<double> samples) =>
        samples.Any(s => s >= AudibleRms);
}
