/*
 * Pushes StreamQualityController profile changes to IPC subscribers as "media.streamQuality" event
 * envelopes. Attach subscribes once and sends the current tier and profile straight away with
 * reason "attach.initial". Detach unsubscribes. Dispose marks the instance disposed and detaches,
 * and after that Attach throws. Each broadcast flattens the profile into a payload with a fresh
 * id, and any send exception is logged and dropped.
 */
using AlvaTo.Common.Ipc;
using AlvaTo.Common.Media;
using AlvaTo.Service.Ipc;
using Serilog;
using System.Text.Json;
namespace AlvaTo.Service.Media;
public sealed class StreamQualityIpcBroadcaster : IDisposable
{
    public const string Method = "media.streamQuality";
    private readonly StreamQualityController _quality;
    private readonly ILocalIpcServer _ipc;
    private readonly ILogger _logger;
    /// <summary>
    /// Non-null means attached. Keeping this exact delegate is what lets Detach remove it from the
    /// event.
    /// </summary>
    private EventHandler<StreamQualityChangedEventArgs>? _handler;
    private bool _disposed;
    public StreamQualityIpcBroadcaster(StreamQualityController quality, ILocalIpcServer ipc, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(quality);
        ArgumentNullException.ThrowIfNull(ipc);
        ArgumentNullException.ThrowIfNull(logger);
        _quality = quality;
        _ipc = ipc;
        _logger = logger.ForContext<StreamQualityIpcBroadcaster>();
    }
    public void Attach()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A repeated Attach is a no-op, so there is no second subscription and no second initial
        // push.
        if (_handler is not null) return;
        // The returned Task is discarded. Send failures are handled inside BroadcastAsync's catch.
        _handler = (_, e) => BroadcastAsync(e.NewTier, e.NewProfile, e.Reason);
        _quality.ProfileChanged += _handler;
        // 부착 시점에 즉시 한 번 push — webview subscriber가 첫 frame 도달 전 현재 tier를 알도록.
        BroadcastAsync(_quality.CurrentTier, _quality.CurrentProfile, "attach.initial");
    }
    public void Detach()
    {
        if (_handler is null) return;
        _quality.ProfileChanged -= _handler;
        _handler = null;
    }
    private async Task BroadcastAsync(StreamQualityTier tier, StreamQualityProfile profile, string reason)
    {
        // The tier is sent as its enum name string. The profile fields are copied as plain ints.
        var payload = new StreamQualityPayload(
            Tier: tier.ToString(),
            Width: profile.Width,
            Height: profile.Height,
            FrameRate: profile.FrameRate,
            BitrateKbps: profile.BitrateKbps,
            SpatialLayer: profile.SpatialLayer,
            TemporalLayer: profile.TemporalLayer,
            Reason: reason);
        // "N" formatting gives 32 hex digits without hyphens, so every event gets its own id.
        var envelope = RpcEnvelopeExtensions.WithParams(Guid.NewGuid().ToString("N"), "event", Method, payload);
        try
        {
            await _ipc.BroadcastEventAsync(envelope).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // 본 부가 채널이므로 loss가 capture / telemetry를 막지 않게 격리한다.
            _logger.Warning(ex, "media.streamQuality 브로드캐스트 실패 (무시): tier={Tier}", tier);
        }
    }
    /// <summary>
    /// Calling Dispose again returns early, and Detach is also safe to repeat because it checks
    /// _handler.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Detach();
    }
    public sealed record StreamQualityPayload(
        string Tier,
        int Width,
        int Height,
        int FrameRate,
        int BitrateKbps,
        int SpatialLayer,
        int TemporalLayer,
        string? Reason);
}
