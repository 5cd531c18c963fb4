using AlvaTo.Common.Ipc;
using System.Threading;

namespace AlvaTo.Student.UI.Checkin.HeadPose;

/// <summary>
/// WebView2 단계가 폐기되면 이후 늦은 Dispatcher 작업을 실행하지 않는다.
/// Start가 RPC를 시작한 뒤 폐기되면 명시 StopAsync로 프로세스 범위 측정을 해제한다.
/// </summary>
internal sealed class HeadNeutralStepLifetime : IDisposable
{
    private readonly CancellationTokenSource _cancellation = new();
    private readonly CancellationToken _token;
    private readonly IHeadNeutralCalibrationPort? _port;
    private readonly object _gate = new();
    private bool _active = true;
    private bool _polling;
    private bool _startIssued;
    private bool _mayBeMeasuring;
    private bool _ended;

    public HeadNeutralStepLifetime(IHeadNeutralCalibrationPort? port)
    {
        _port = port;
        _token = _cancellation.Token;
    }

    public bool IsActive { get { lock (_gate) { return _active; } } }

    /// <summary>
    /// Claim, I/O, and render acceptance are a single transition. A poll that returns after
    /// cancellation cannot mutate the current WebView2/session nor release a newer poll claim.
    /// </summary>
    public async Task<HeadNeutralStepPollResult> PollAsync()
    {
        bool start;
        lock (_gate)
        {
            // Only one poll runs at a time; after cancellation or an ending result, polls return
            // no view.
            if (!_active || _polling || _ended) { return new(null); }
            _polling = true;
            if (_port is null)
            {
                // Service facade absence is a setup state, not an IPC retry.
                _ended = true;
                // The poll claim stays held until the caller disposes the result.
                return new(HeadNeutralStepPolicy.RenderError(null), ReleasePoll);
            }

            // Cancellation is intentionally not passed to this call. Once IPC can decide the
            // process-wide diagnostic claim, Dispose records the required StopAsync.
            start = !_startIssued;
            // The first poll issues StartAsync and later polls only read status; measurement is
            // assumed possibly running from here until an outcome says otherwise.
            _startIssued = true;
            _mayBeMeasuring = true;
        }

        HeadNeutralCalibrationSnapshot? snapshot = null;
        string? errorCode = null;
        try
        {
            snapshot = start
                ? await _port.StartAsync(_token).ConfigureAwait(false)
                : await _port.GetStatusAsync(_token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_token.IsCancellationRequested)
        {
            return new(null, ReleasePoll);
        }
        catch (RpcErrorException ex)
        {
            errorCode = ex.ErrorCode;
            if (start)
            {
                // A rejected start is taken to mean no measurement began, so Dispose skips the
                // stop call.
                lock (_gate) { _mayBeMeasuring = false; }
            }
        }
        catch (Exception)
        {
            // Existing disconnected/transport UX retains its retryable copy independent of code.
        }

        var view = snapshot is null
            ? HeadNeutralStepPolicy.RenderError(errorCode)
            : HeadNeutralStepPolicy.Render(snapshot);
        lock (_gate)
        {
            // A poll that completes after Dispose renders nothing, but still hands back the
            // release so the claim is freed.
            if (!_active) { return new(null, ReleasePoll); }
            if (snapshot is not null && snapshot.Outcome != "in_progress")
            {
                _mayBeMeasuring = false;
            }

            // Completion or a retryable error ends polling for this lifetime.
            _ended = view.Completed || view.CanRetry;
            return new(view, ReleasePoll);
        }
    }

    private void ReleasePoll() { lock (_gate) { _polling = false; } }

    public void Dispose()
    {
        bool requiresStop;
        lock (_gate)
        {
            if (!_active) { return; }
            _active = false;
            requiresStop = _mayBeMeasuring;
        }

        try { _cancellation.Cancel(); }
        finally { _cancellation.Dispose(); }

        // The stop call runs without awaiting and ignores failures, since the step is already
        // gone.
        if (requiresStop && _port is not null) { _ = StopQuietlyAsync(_port); }
    }

    private static async Task StopQuietlyAsync(IHeadNeutralCalibrationPort port)
    {
        try { await port.StopAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { }
    }
}

/// <summary>View render + re-arm are one transition under the lifetime lock.</summary>
internal sealed class HeadNeutralStepPollResult : IDisposable
{
    private Action? _release;
    public HeadNeutralStepPollResult(HeadNeutralStepView? view, Action? release = null)
    {
        _release = release;
        View = view;
    }

    public HeadNeutralStepView? View { get; }
    /// <summary>
    /// Exchange makes release run at most once even if the result is disposed twice.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}
