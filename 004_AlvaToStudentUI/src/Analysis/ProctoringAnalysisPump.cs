using System.Runtime.Versioning;
using AlvaTo.Common.Ipc;
using Serilog;

namespace AlvaTo.Student.UI.Analysis;

/// <summary>
/// Pulls frames from the service's analysis pipe (<see cref="ProctoringAnalysisProtocol"/>),
/// has them analysed locally and reports the metrics for each ticket. The analyzer is created on
/// the first frame and dropped while the service reports analysis inactive. The loop runs on the
/// thread that called Start (the UI thread, which the WebView2 analyzer needs) and reconnects
/// after any pipe failure.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ProctoringAnalysisPump : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

    private readonly Func<LocalVisionAnalyzer> _analyzerFactory;
    private readonly ILogger _logger;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();
    private LocalVisionAnalyzer? _analyzer;
    private Task? _loop;
    private bool _disposed;

    public ProctoringAnalysisPump(Func<LocalVisionAnalyzer> analyzerFactory, ILogger logger, string pipeName)
    {
        ArgumentNullException.ThrowIfNull(analyzerFactory);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        _analyzerFactory = analyzerFactory;
        _logger = logger.ForContext<ProctoringAnalysisPump>();
        _pipeName = pipeName;
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_loop is not null) throw new InvalidOperationException("Already started.");
        _loop = RunAsync(_stop.Token);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new PipeClient(_pipeName, _logger);
                await pipe.ConnectAsync(RequestTimeout, ct).ConfigureAwait(true);
                while (!ct.IsCancellationRequested && pipe.IsConnected)
                {
                    var reply = await pipe.SendCommandAsync<ProctoringAnalysisReply>(
                        ProctoringAnalysisProtocol.Pull, new { }, RequestTimeout, ct).ConfigureAwait(true);
                    if (reply is { Active: true, Frame: { } frame })
                    {
                        _analyzer ??= _analyzerFactory();
                        var metrics = await _analyzer.AnalyzeAsync(frame, ct).ConfigureAwait(true);
                        // Only metrics that pass their own validity rule are reported.
                        if (metrics is { IsValid: true })
                        {
                            await pipe.SendNotifyAsync(
                                ProctoringAnalysisProtocol.Complete,
                                new ProctoringAnalysisCompletion(frame.Ticket, metrics),
                                ct).ConfigureAwait(true);
                        }
                    }
                    else if (reply is { Active: false })
                    {
                        DropAnalyzer();
                    }
                    await Task.Delay(PollInterval, ct).ConfigureAwait(true);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.Debug("Analysis pipe {Pipe} unavailable: {ErrorType}", _pipeName, ex.GetType().Name);
            }
            try
            {
                await Task.Delay(RetryDelay, ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void DropAnalyzer()
    {
        _analyzer?.Dispose();
        _analyzer = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stop.Cancel();
        DropAnalyzer();
    }
}
