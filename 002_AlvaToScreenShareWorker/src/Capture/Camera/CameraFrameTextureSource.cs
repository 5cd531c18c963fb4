/*
 * Turns RGB24 frames from an IFrameProducer camera into BGRA Direct3D 11 textures and raises them
 * as CapturedFrame events. StartAsync asks for the OnDemand720 mode, starts the producer and waits
 * for a first frame. If none arrives in time, it restarts in OnDemand30, and when 720p is required
 * it upscales those frames back to the OnDemand720 size. Each frame is written into a CPU-writable
 * staging texture and copied into a GPU texture, which is disposed once the handlers return. _gate
 * guards the started flag, the producer subscription and the first-frame signal shared by start,
 * stop and the fallback restart.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using AlvaTo.ScreenShare.Worker.Capture.Wgc;
using AlvaTo.SignalRuntime.Sensors.Tier2;
using Serilog;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace AlvaTo.ScreenShare.Worker.Capture.Camera;

[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class CameraFrameTextureSource : IAsyncDisposable
{
    public event EventHandler<CapturedFrame>? FrameArrived;

    private readonly IFrameProducer _producer;
    private readonly D3D11DeviceHolder _device;
    private readonly ILogger _log;
    /// <summary>
    /// The same timeout applies separately to the first start and to the fallback start.
    /// </summary>
    private readonly TimeSpan _firstFrameTimeout;
    private readonly bool _require720p;
    private readonly FrameProducerMode _mode = FrameProducerMode.OnDemand720;
    private readonly object _gate = new();
    private ManualResetEventSlim? _firstFrameSeen;
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Set only on the fallback path when 720p is required. Width, Height and OutputFrame then
    /// report and produce OnDemand720 sizes.
    /// </summary>
    private bool _forceOutput720p;

    public CameraFrameTextureSource(
        IFrameProducer producer,
        D3D11DeviceHolder device,
        ILogger logger,
        TimeSpan? firstFrameTimeout = null,
        bool? require720p = null)
    {
        ArgumentNullException.ThrowIfNull(producer);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(logger);
        _producer = producer;
        _device = device;
        _log = logger.ForContext<CameraFrameTextureSource>();
        _firstFrameTimeout = firstFrameTimeout ?? TimeSpan.FromSeconds(3);
        // Only the exact value "1" turns the requirement on when no argument is given.
        _require720p = require720p ?? Environment.GetEnvironmentVariable("ALVATO_REQUIRE_720P") == "1";
    }

    public int Width => _forceOutput720p ? FrameProducerMode.OnDemand720.Width : _producer.CurrentMode.Width;
    public int Height => _forceOutput720p ? FrameProducerMode.OnDemand720.Height : _producer.CurrentMode.Height;

    public async Task StartAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            // A repeated StartAsync returns at once without waiting for a frame.
            if (_started) return;
            _firstFrameSeen = new ManualResetEventSlim(false);
            _forceOutput720p = false;
            _producer.FrameAvailable += OnFrameAvailable;
            _started = true;
        }
        try
        {
            await _producer.SetModeAsync(_mode, ct).ConfigureAwait(false);
            await _producer.StartAsync(ct).ConfigureAwait(false);
            if (!WaitForFirstFrame(ct))
            {
                // A timeout leads to the fallback only if the producer is still in OnDemand720;
                // otherwise start fails at once.
                if (_producer.CurrentMode != FrameProducerMode.OnDemand720)
                {
                    throw new TimeoutException("Camera capture started without delivering a frame.");
                }
                // Set before the restart so the first fallback frames are already scaled.
                _forceOutput720p = _require720p;
                _log.Warning("CameraFrameTextureSource: 1280x720@30 첫 프레임 미수신({TimeoutMs}ms) — 640x480@30 fallback", _firstFrameTimeout.TotalMilliseconds);
                await RestartWithFallbackModeAsync(ct).ConfigureAwait(false);
                if (!WaitForFirstFrame(ct))
                {
                    throw new TimeoutException("Camera fallback started without delivering a frame.");
                }
            }
            _log.Information(
                "CameraFrameTextureSource 시작 {Width}x{Height}@{Fps}",
                _producer.CurrentMode.Width, _producer.CurrentMode.Height, _producer.CurrentMode.TargetFps);
        }
        catch (Exception ex)
        {
            // Any failure, including timeout or cancellation, stops the producer and unsubscribes,
            // then rethrows with the original stack trace.
            await StopAsync().ConfigureAwait(false);
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }

    public async Task StopAsync()
    {
        bool wasStarted;
        lock (_gate)
        {
            wasStarted = _started;
            _started = false;
            _producer.FrameAvailable -= OnFrameAvailable;
            _firstFrameSeen?.Dispose();
            _firstFrameSeen = null;
        }
        // Only a started source stops the producer, so a second StopAsync just repeats the cleanup
        // under the lock.
        if (!wasStarted) return;
        await _producer.StopAsync().ConfigureAwait(false);
        _log.Information("CameraFrameTextureSource 정지 완료");
    }

    private void OnFrameAvailable(object? sender, CameraFrame frame)
    {
        // The first-frame signal is set before checking for subscribers, so a waiting start
        // succeeds even with no FrameArrived handlers.
        if (!_started || _disposed || !frame.IsValid) return;
        _firstFrameSeen?.Set();
        Vortice.Direct3D11.ID3D11Texture2D? texture = null;
        try
        {
            var handler = FrameArrived;
            if (handler is null) return;
            var outputFrame = OutputFrame(frame);
            texture = CreateBgraTexture(outputFrame);
            // Converts monotonic Stopwatch ticks to milliseconds. For example, 20,000,000 ticks at
            // a frequency of 10,000,000 gives 2000 ms. The camera frame's own Timestamp is not
            // used.
            var ts = TimeSpan.FromMilliseconds(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
            handler(this, new CapturedFrame(texture, outputFrame.Width, outputFrame.Height, ts));
        }
        catch (Exception ex)
        {
            // Conversion errors are logged and swallowed, so one bad frame does not break the
            // producer's callback.
            _log.Warning(ex, "CameraFrameTextureSource: 카메라 프레임 변환 실패");
        }
        finally
        {
            // The texture lives only for the handler call, so handlers must finish with it or copy
            // it before returning.
            texture?.Dispose();
        }
    }

    private bool WaitForFirstFrame(CancellationToken ct)
    {
        var signal = _firstFrameSeen;
        if (signal is null) return false;
        // WaitAny returns 0 for the frame signal, 1 for cancellation, or WaitTimeout on timeout.
        // Cancellation is turned into an exception on the next line.
        var index = WaitHandle.WaitAny([signal.WaitHandle, ct.WaitHandle], _firstFrameTimeout);
        ct.ThrowIfCancellationRequested();
        return index == 0;
    }

    private async Task RestartWithFallbackModeAsync(CancellationToken ct)
    {
        // Unsubscribing and clearing the flag before the producer stops means late frames from the
        // old mode are ignored and cannot set the new signal.
        lock (_gate)
        {
            _producer.FrameAvailable -= OnFrameAvailable;
            _firstFrameSeen?.Dispose();
            _firstFrameSeen = null;
            _started = false;
        }
        await _producer.StopAsync().ConfigureAwait(false);
        lock (_gate)
        {
            _firstFrameSeen = new ManualResetEventSlim(false);
            _producer.FrameAvailable += OnFrameAvailable;
            _started = true;
        }
        // The mode is changed only after resubscribing, so the first frame of the new mode is
        // seen.
        await _producer.SetModeAsync(FrameProducerMode.OnDemand30, ct).ConfigureAwait(false);
        await _producer.StartAsync(ct).ConfigureAwait(false);
    }

    private CameraFrame OutputFrame(CameraFrame frame)
    {
        // Frames pass through unchanged unless scaling is forced and the frame is not already
        // 720p.
        if (!_forceOutput720p ||
            (frame.Width == FrameProducerMode.OnDemand720.Width && frame.Height == FrameProducerMode.OnDemand720.Height))
            return frame;

        var scaled = ScaleRgb24Nearest(frame.Rgb, frame.Width, frame.Height,
            FrameProducerMode.OnDemand720.Width, FrameProducerMode.OnDemand720.Height);
        return new CameraFrame(
            FrameProducerMode.OnDemand720.Width,
            FrameProducerMode.OnDemand720.Height,
            scaled,
            frame.Timestamp);
    }

    private static byte[] ScaleRgb24Nearest(byte[] src, int srcWidth, int srcHeight, int dstWidth, int dstHeight)
    {
        var dst = new byte[dstWidth * dstHeight * 3];
        for (var y = 0; y < dstHeight; y++)
        {
            // Nearest-neighbour mapping. For 480 to 720 rows, y=2 gives sy = 960/720 = 1. For 640
            // to 1280 columns, x=3 gives sx = 1920/1280 = 1, so each source pixel is repeated.
            var sy = y * srcHeight / dstHeight;
            for (var x = 0; x < dstWidth; x++)
            {
                var sx = x * srcWidth / dstWidth;
                var si = (sy * srcWidth + sx) * 3;
                var di = (y * dstWidth + x) * 3;
                dst[di] = src[si];
                dst[di + 1] = src[si + 1];
                dst[di + 2] = src[si + 2];
            }
        }
        return dst;
    }

    /// <summary>
    /// A staging texture is mapped for CPU write, filled and unmapped, then copied into a Default
    /// texture bound as shader resource and render target. The staging texture is always disposed;
    /// the output texture is disposed only on failure, otherwise the caller owns it.
    /// </summary>
    private Vortice.Direct3D11.ID3D11Texture2D CreateBgraTexture(CameraFrame frame)
    {
        var device = _device.Device;
        var stagingDesc = new Vortice.Direct3D11.Texture2DDescription
        {
            Width = (uint)frame.Width,
            Height = (uint)frame.Height,
            Format = Format.B8G8R8A8_UNorm,
            ArraySize = 1,
            MipLevels = 1,
            SampleDescription = new SampleDescription(1, 0),
            Usage = Vortice.Direct3D11.ResourceUsage.Staging,
            BindFlags = Vortice.Direct3D11.BindFlags.None,
            CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.Write,
            MiscFlags = Vortice.Direct3D11.ResourceOptionFlags.None,
        };

        var staging = device.CreateTexture2D(stagingDesc);
        var ctx = _device.Device.ImmediateContext!;
        var mapResult = ctx.Map(staging, 0, Vortice.Direct3D11.MapMode.Write, Vortice.Direct3D11.MapFlags.None, out var mapped);
        mapResult.CheckError();
        try
        {
            // The mapped row pitch can exceed width*4, so rows are addressed by RowPitch rather
            // than packed.
            CopyRgb24ToBgra32(frame.Rgb, frame.Width, frame.Height, mapped.DataPointer, (int)mapped.RowPitch);
        }
        finally
        {
            ctx.Unmap(staging, 0);
        }

        Vortice.Direct3D11.ID3D11Texture2D? dst = null;
        try
        {
            var outputDesc = new Vortice.Direct3D11.Texture2DDescription
            {
                Width = (uint)frame.Width,
                Height = (uint)frame.Height,
                Format = Format.B8G8R8A8_UNorm,
                ArraySize = 1,
                MipLevels = 1,
                SampleDescription = new SampleDescription(1, 0),
                Usage = Vortice.Direct3D11.ResourceUsage.Default,
                BindFlags = Vortice.Direct3D11.BindFlags.ShaderResource | Vortice.Direct3D11.BindFlags.RenderTarget,
                CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.None,
                MiscFlags = Vortice.Direct3D11.ResourceOptionFlags.None,
            };
            dst = device.CreateTexture2D(outputDesc);
            ctx.CopyResource(dst, staging);
            return dst;
        }
        catch
        {
            dst?.Dispose();
            throw;
        }
        finally
        {
            staging.Dispose();
        }
    }

    /// <summary>
    /// Source rows are packed at width*3 bytes. Each pixel swaps R and B and gets opaque alpha,
    /// e.g. RGB (10,20,30) becomes BGRA (30,20,10,255).
    /// </summary>
    private static unsafe void CopyRgb24ToBgra32(byte[] rgb, int width, int height, nint dst, int dstPitch)
    {
        fixed (byte* rgbPtr = rgb)
        {
            var outPtr = (byte*)dst;
            var srcStride = width * 3;
            for (var y = 0; y < height; y++)
            {
                var src = rgbPtr + y * srcStride;
                var line = outPtr + y * dstPitch;
                for (var x = 0; x < width; x++)
                {
                    var i = x * 3;
                    var o = x * 4;
                    line[o] = src[i + 2];
                    line[o + 1] = src[i + 1];
                    line[o + 2] = src[i];
                    line[o + 3] = 255;
                }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Runs once: later calls return at once. It stops capture before disposing the producer.
        if (_disposed) return;
        _disposed = true;
        await StopAsync().ConfigureAwait(false);
        _producer.Dispose();
    }
}
