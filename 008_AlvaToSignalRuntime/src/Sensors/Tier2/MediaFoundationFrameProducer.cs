using System.Runtime.InteropServices;
using Serilog;
using Vortice.MediaFoundation;

namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>
/// Camera frames through the Media Foundation source reader: the first video capture device, asked
/// for RGB32 in the current mode and handed out as RGB24 <see cref="CameraFrame"/>s from a reading
/// thread. Start fails with Media Foundation's own error when it is missing or no camera exists.
/// </summary>
public sealed class MediaFoundationFrameProducer : IFrameProducer
{
    private readonly ILogger _log;
    private readonly bool _preferHardware;
    private CancellationTokenSource? _stop;
    private Task? _readLoop;
    private bool _disposed;

    /// <inheritdoc />
    public event EventHandler<CameraFrame>? FrameAvailable;

    /// <inheritdoc />
    public FrameProducerMode CurrentMode { get; private set; } = FrameProducerMode.OnDemand720;

    /// <param name="logger">Log sink.</param>
    /// <param name="preferHardware">Let the source reader use hardware transforms for the colour conversion.</param>
    public MediaFoundationFrameProducer(ILogger logger, bool preferHardware = false)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _log = logger.ForContext<MediaFoundationFrameProducer>();
        _preferHardware = preferHardware;
    }

    /// <inheritdoc />
    public Task SetModeAsync(FrameProducerMode mode, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(mode);
        ct.ThrowIfCancellationRequested();
        // A running capture keeps the mode copied at start. The new mode applies only after a stop
        // and a new start.
        CurrentMode = mode;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ct.ThrowIfCancellationRequested();
        // A running capture ignores further starts, including one after a mode change.
        if (_readLoop is not null) return Task.CompletedTask;

        // Each successful MFStartup is matched by exactly one MFShutdown: in the catch below if
        // opening fails, otherwise in ReadLoop's finally.
        MediaFactory.MFStartup().CheckError();
        IMFMediaSource? source = null;
        IMFSourceReader reader;
        try
        {
            using (var devices = MediaFactory.MFEnumVideoDeviceSources())
            {
                var first = devices.FirstOrDefault() ?? throw new InvalidOperationException("No video capture device.");
                source = first.ActivateObject<IMFMediaSource>();
            }
            reader = OpenReader(source, CurrentMode);
        }
        catch
        {
            // The source is still null when no device was found.
            source?.Shutdown();
            source?.Dispose();
            MediaFactory.MFShutdown();
            throw;
        }

        // A snapshot of the mode, so ToFrame sizes frames by the mode requested of the reader,
        // even if CurrentMode changes later.
        var mode = CurrentMode;
        _stop = new CancellationTokenSource();
        var token = _stop.Token;
        // LongRunning because ReadSample blocks its thread. CancellationToken.None makes sure the
        // task always runs, so its finally always releases the source and calls MFShutdown.
        _readLoop = Task.Factory.StartNew(() => ReadLoop(source, reader, mode, token), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        _log.Information("카메라 캡처 시작 {Width}x{Height}@{Fps} hw={PreferHardware}", mode.Width, mode.Height, mode.TargetFps, _preferHardware);
        return Task.CompletedTask;
    }

    private IMFSourceReader OpenReader(IMFMediaSource source, FrameProducerMode mode)
    {
        using var attributes = MediaFactory.MFCreateAttributes(2);
        // Lets the reader convert the camera's native format into the requested RGB32.
        attributes.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u);
        if (_preferHardware) attributes.Set(SourceReaderAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
        var reader = MediaFactory.MFCreateSourceReaderFromMediaSource(source, attributes);
        try
        {
            using var type = MediaFactory.MFCreateMediaType();
            type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            type.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
            MediaFactory.MFSetAttributeSize(type, MediaTypeAttributeKeys.FrameSize, (uint)mode.Width, (uint)mode.Height).CheckError();
            MediaFactory.MFSetAttributeRatio(type, MediaTypeAttributeKeys.FrameRate, (uint)mode.TargetFps, 1).CheckError();
            reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, type);
            return reader;
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    private void ReadLoop(IMFMediaSource source, IMFSourceReader reader, FrameProducerMode mode, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // ReadSample blocks until a frame arrives, so cancellation is only seen between
                // reads.
                using var sample = reader.ReadSample(SourceReaderIndex.FirstVideoStream, 0, out _, out var flags, out long timestamp);
                if ((flags & (SourceReaderFlag.Error | SourceReaderFlag.EndOfStream)) != 0)
                {
                    _log.Warning("카메라 스트림 종료 flags={Flags}", flags);
                    break;
                }
                // A read can succeed without returning a sample; the loop then reads again.
                if (sample is null) continue;
                var frame = ToFrame(sample, mode, TimeSpan.FromTicks(timestamp));
                // Handlers run on this reading thread. An exception from one ends the capture
                // through the catch below.
                if (frame is not null) FrameAvailable?.Invoke(this, frame);
            }
        }
        catch (Exception ex)
        {
            // Read failures end the loop and are logged, not rethrown, so StopAsync still
            // completes normally.
            _log.Warning(ex, "카메라 프레임 읽기 실패");
        }
        finally
        {
            reader.Dispose();
            source.Shutdown();
            source.Dispose();
            MediaFactory.MFShutdown();
        }
    }

    /// <summary>Copies one top-down RGB32 (B, G, R, X) sample into RGB24; null when the buffer is short.</summary>
    private static CameraFrame? ToFrame(IMFSample sample, FrameProducerMode mode, TimeSpan timestamp)
    {
        using var buffer = sample.ConvertToContiguousBuffer();
        buffer.Lock(out IntPtr data, out _, out int length);
        try
        {
            var pixels = mode.Width * mode.Height;
            // The frame is dropped when the buffer is smaller than the mode's size. For example,
            // 1280×720 needs 3,686,400 bytes.
            if (length < pixels * 4) return null;
            var bgrx = new byte[pixels * 4];
            Marshal.Copy(data, bgrx, 0, bgrx.Length);
            var rgb = new byte[pixels * 3];
            for (int i = 0, o = 0; i < bgrx.Length; i += 4, o += 3)
            {
                // Reorders B, G, R, X into R, G, B and drops the fourth byte.
                rgb[o] = bgrx[i + 2];
                rgb[o + 1] = bgrx[i + 1];
                rgb[o + 2] = bgrx[i];
            }
            return new CameraFrame(mode.Width, mode.Height, rgb, timestamp);
        }
        finally
        {
            // The unlock in finally also covers the early return for a short buffer.
            buffer.Unlock();
        }
    }

    /// <inheritdoc />
    public async Task StopAsync()
    {
        var loop = _readLoop;
        if (loop is null) return;
        _stop?.Cancel();
        // The reader releases the camera on its own thread once its current read returns.
        await loop.ConfigureAwait(false);
        _stop?.Dispose();
        _stop = null;
        // Cleared only after the loop has finished and released the camera, so a later start opens
        // a fresh capture.
        _readLoop = null;
        _log.Information("카메라 캡처 정지");
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Blocks the calling thread until the current read returns.
        StopAsync().GetAwaiter().GetResult();
    }
}
