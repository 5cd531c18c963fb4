/*
 * Each calibration call sends a fixed method name with an empty payload through the pipe client
 * and waits up to three seconds. A reply is rejected when its guidance, outcome or result values
 * fall outside the expected shape. Cancellation is checked before sending and again after the
 * reply arrives.
 */
namespace AlvaTo.Common.Ipc;

/// <summary>Service-action-pipe adapter for the shared HeadNeutralCalibrationPort contract.</summary>
public sealed class IpcHeadNeutralCalibrationPort : IHeadNeutralCalibrationPort
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(3);

    private readonly IPipeClient _pipe;

    public IpcHeadNeutralCalibrationPort(IPipeClient pipe) =>
        _pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));

    public Task<HeadNeutralCalibrationSnapshot> StartAsync(CancellationToken ct) =>
        SendAsync("proctoring.head-neutral.start", ct);

    public Task<HeadNeutralCalibrationSnapshot> GetStatusAsync(CancellationToken ct) =>
        SendAsync("proctoring.head-neutral.status", ct);

    public Task<HeadNeutralCalibrationSnapshot> StopAsync(CancellationToken ct) =>
        SendAsync("proctoring.head-neutral.stop", ct);

    private async Task<HeadNeutralCalibrationSnapshot> SendAsync(string method, CancellationToken ct)
    {
        // Checked before the send so an already-cancelled token issues no pipe command at all.
        ct.ThrowIfCancellationRequested();
        var snapshot = await _pipe.SendCommandAsync<HeadNeutralCalibrationSnapshot>(
            method,
            new EmptyPayload(),
            CommandTimeout,
            ct).ConfigureAwait(false);
        // Never let an old response publish into a caller that has already stopped.
        ct.ThrowIfCancellationRequested();
        // A null or malformed reply surfaces as InvalidOperationException instead of being
        // returned, so callers only receive snapshots that passed IsValid.
        if (!IsValid(snapshot))
            throw new InvalidOperationException("Head-neutral calibration status is invalid.");
        return snapshot;
    }

    /// <summary>
    /// Unknown outcomes fail. Result must be null while in_progress or aborted, and may be null for
    /// target_reached or timeout. For example, a timeout reply whose Result has NeutralYawDegrees
    /// of NaN is rejected.
    /// </summary>
    private static bool IsValid(HeadNeutralCalibrationSnapshot? snapshot) =>
        snapshot is not null
        && snapshot.SampleCount >= 0
        && snapshot.TargetSampleCount >= 1
        && snapshot.Guidance is "face_missing" or "turned" or "collecting"
        && snapshot.Outcome switch
        {
            "in_progress" or "aborted" => snapshot.Result is null,
            "target_reached" or "timeout" => snapshot.Result is null || IsFinite(snapshot.Result),
            _ => false,
        };

    /// <summary>
    /// A result counts as usable only with at least one sample and no NaN or infinite angle.
    /// </summary>
    private static bool IsFinite(HeadNeutralCalibrationValues values) =>
        values.SampleCount > 0
        && double.IsFinite(values.NeutralYawDegrees)
        && double.IsFinite(values.NeutralPitchDegrees)
        && double.IsFinite(values.MinYawDegrees)
        && double.IsFinite(values.MaxYawDegrees)
        && double.IsFinite(values.MinPitchDegrees)
        && double.IsFinite(values.MaxPitchDegrees);
}
