using AlvaTo.WebRTC;
using Serilog;

namespace AlvaTo.ScreenShare.Worker.WebRtc;

/// <summary>
/// Reads one sender's getStats() on demand: the producer's report, with the ICE route taken from
/// the send transport's report when the producer's has none. The stats sources are read lazily,
/// so they may return null until the producer and transport exist.
/// </summary>
public sealed class SenderStatsSampler : IAsyncDisposable
{
    private readonly SenderMediaSource _source;
    private readonly Func<string?> _producerStats;
    private readonly Func<string?> _transportStats;
    private readonly ILogger _log;
    private RtcSenderStatsStatus? _lastStatus;
    private volatile bool _disposed;

    /// <param name="source">Which sender this is (screen or camera), for the log.</param>
    /// <param name="producerStats">The producer's getStats() JSON, or null.</param>
    /// <param name="transportStats">The send transport's getStats() JSON, or null.</param>
    /// <param name="logger">Log sink.</param>
    public SenderStatsSampler(SenderMediaSource source, Func<string?> producerStats, Func<string?> transportStats, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(producerStats);
        ArgumentNullException.ThrowIfNull(transportStats);
        ArgumentNullException.ThrowIfNull(logger);
        _source = source;
        _producerStats = producerStats;
        _transportStats = transportStats;
        _log = logger.ForContext<SenderStatsSampler>();
    }

    /// <summary>
    /// Takes one sample. A failing stats source yields an <see cref="RtcSenderStatsStatus.Error"/>
    /// report instead of an exception; after dispose the report is Unavailable.
    /// </summary>
    public RtcSenderStatsReport Sample()
    {
        if (_disposed)
        {
            return new RtcSenderStatsReport(RtcSenderStatsStatus.Unavailable, Array.Empty<RtcOutboundVideoStats>());
        }

        RtcSenderStatsReport report;
        try
        {
            report = RtcSenderStatsDiagnostics.Parse(_producerStats());
            if (report.IceRoute is null)
            {
                var route = RtcSenderStatsDiagnostics.Parse(_transportStats()).IceRoute;
                if (route is not null)
                {
                    report = report with { IceRoute = route };
                }
            }
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "sender stats 조회 실패 source={Source}", _source);
            report = new RtcSenderStatsReport(RtcSenderStatsStatus.Error, Array.Empty<RtcOutboundVideoStats>());
        }

        // Only a change of status is logged, so a steady sender does not repeat the line each tick.
        if (_lastStatus != report.Status)
        {
            _lastStatus = report.Status;
            _log.Information("sender stats source={Source} status={Status}", _source, report.Status);
        }
        return report;
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        _disposed = true;
        return ValueTask.CompletedTask;
    }
}
