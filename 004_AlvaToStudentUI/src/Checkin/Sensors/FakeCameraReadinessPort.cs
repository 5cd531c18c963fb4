namespace AlvaTo.Student.UI.Checkin.Sensors;

using Serilog;

/// <summary>
/// 실제 장치 확인 대신 항상 준비됨을 알리는 대체 구현이다.
/// </summary>
public sealed class FakeCameraReadinessPort : ICameraReadinessPort
{
    private readonly Serilog.ILogger _logger;

    /// <param name="logger">준비 확인 대체 운행 기록용 로그 기록기.</param>
    public FakeCameraReadinessPort(Serilog.ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<FakeCameraReadinessPort>();
    }

    /// <inheritdoc />
    public Task<bool> IsReadyAsync(CancellationToken ct)
    {
        // Logs on every call so that each always-ready answer shows up in the log as coming from
        // the fake.
        _logger.Warning("체크인: 카메라 준비 확인이 대체 구현으로 동작 중 — 실제 장치 확인 아님");
        return Task.FromResult(true);
    }
}
