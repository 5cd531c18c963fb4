namespace AlvaTo.Student.UI.Checkin.Sensors;

/// <summary>
/// 카메라 장치 조사 결과로 준비 여부를 알린다.
/// 조사는 호출 스레드를 막지 않도록 작업 스레드에서 실행하고 마지막 결과를 Last 로 남긴다.
/// </summary>
public sealed class Win32CameraReadinessPort : ICameraReadinessPort
{
    private readonly ICameraDeviceProbe _probe;

    /// <summary>
    /// 마지막까지 판단한 장치의 활용 가능 상태를 낸다. 한 번도 판단하지 않았으면 알 수 없음.
    /// </summary>
    public DeviceAvailability Last { get; private set; } = DeviceAvailability.Unknown;

    /// <summary>카메라 준비 확인 포트를 만든다.</summary>
    /// <param name="probe">준비 확인에 쓸 장치 판단기.</param>
    /// <exception cref="ArgumentNullException">장치 판단기가 없으면.</exception>
    public Win32CameraReadinessPort(ICameraDeviceProbe probe)
    {
        ArgumentNullException.ThrowIfNull(probe);
        _probe = probe;
    }

    /// <inheritdoc />
    public async Task<bool> IsReadyAsync(CancellationToken ct)
    {
        // The token only stops the probe from starting. Once the probe is running, it runs to the
        // end.
        var availability = await Task.Run(_probe.Probe, ct).ConfigureAwait(false);
        // Last changes only after a probe completes, so a cancelled call leaves the previous value
        // in place.
        Last = availability;
        return Last == DeviceAvailability.Ready;
    }
}
