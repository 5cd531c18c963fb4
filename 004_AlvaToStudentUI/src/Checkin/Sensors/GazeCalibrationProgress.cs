namespace AlvaTo.Student.UI.Checkin.Sensors;

/// <summary>보조 AI 분석 데몬의 시선 보정 호출 상태와 등록된 진행을 보여 준다.</summary>
/// <param name="State">점검 상태 코드.</param>
/// <param name="TargetIndex">0부터 시작하는 표적 순서.</param>
/// <param name="TargetCount">고정된 표적 수.</param>
/// <param name="TargetX">화면 가로 위치 비율.</param>
/// <param name="TargetY">화면 세로 위치 비율.</param>
/// <param name="AcceptedSamples">수락한 등록 표본 수.</param>
/// <param name="RequiredSamples">완료 필요 표본 수.</param>
/// <param name="ModelKind">계산 방식 종류.</param>
/// <param name="ValidationRootMeanSquareError">검증 오차 제곱근.</param>
/// <param name="ValidationP95Error">검증 오차 상위 95퍼센트.</param>
/// <param name="RejectedSampleCount">표본 버림 수.</param>
/// <param name="FailureCode">실패 코드.</param>
public sealed record GazeCalibrationProgress(
    string State,
    int TargetIndex,
    int TargetCount,
    double? TargetX,
    double? TargetY,
    int AcceptedSamples,
    int RequiredSamples,
    string ModelKind,
    double? ValidationRootMeanSquareError,
    double? ValidationP95Error,
    int RejectedSampleCount,
    string FailureCode);

/// <summary>
/// 보조 AI 분석 데몬이 보유한 시선 진행을 보조 AI 분석 구성 요소 경계로 운반한다.
/// 수학적 처리는 데몬에 두고 이 UI는 호출 결과만 표시한다.
/// </summary>
public sealed class IpcGazeCalibrationPort : IGazeCalibrationPort
{
    /// <summary>
    /// Each command times out on its own after three seconds; the timeout does not accumulate
    /// across the calibration.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The daemon holds the calibration state. Every command returns a fresh progress snapshot, and
    /// the UI keeps none of its own.
    /// </summary>
    private readonly AlvaTo.Common.Ipc.IPipeClient _pipe;

    /// <param name="pipe">명령을 보낼 파이프 통신 구성 요소.</param>
    /// <exception cref="ArgumentNullException">통신 구성 요소가 없으면.</exception>
    public IpcGazeCalibrationPort(AlvaTo.Common.Ipc.IPipeClient pipe)
    {
        _pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
    }

    /// <inheritdoc />
    public Task<GazeCalibrationProgress> StartAsync(CancellationToken ct) =>
        SendAsync("proctoring.gaze-calibration.start", new { }, ct);

    /// <inheritdoc />
    public Task<GazeCalibrationProgress> GetStatusAsync(CancellationToken ct) =>
        SendAsync("proctoring.gaze-calibration.status", new { }, ct);

    /// <inheritdoc />
    public Task<GazeCalibrationProgress> AcknowledgeTargetAsync(
        int targetIndex, CancellationToken ct) =>
        SendAsync(
            "proctoring.gaze-calibration.target-shown", new { targetIndex }, ct);

    /// <inheritdoc />
    public async Task CancelAsync(CancellationToken ct) =>
        await SendAsync(
                "proctoring.gaze-calibration.cancel", new { }, ct)
            .ConfigureAwait(false);

    /// <summary>
    /// Every command goes through here with the same timeout and expects a GazeCalibrationProgress
    /// reply. CancelAsync awaits that reply and then discards it.
    /// </summary>
    private Task<GazeCalibrationProgress> SendAsync(
        string method, object parameters, CancellationToken ct) =>
        _pipe.SendCommandAsync<GazeCalibrationProgress>(
            method, parameters, CommandTimeout, ct);
}
