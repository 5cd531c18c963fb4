/*
 * Records audio through NAudio's WASAPI classes and raises each recorded buffer as a PcmFrame
 * event. The source is either the default microphone or a loopback of the default playback device.
 * StartAsync creates the capture through a factory, subscribes OnDataAvailable, restarts the
 * stopwatch and starts recording. StopAsync undoes these steps and clears the capture so
 * StartAsync can run again. If the default endpoint is missing, start either finishes quietly with
 * no audio or throws NotSupportedException when an endpoint is required. Frame timestamps are
 * stopwatch time since the last start.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Serilog;

namespace AlvaTo.ScreenShare.Worker.Audio.Wasapi;

[SupportedOSPlatform("windows")]
public sealed class WasapiCapturer : IAudioCapturer
{
    /// <summary>
    /// COM error code that StartAsync treats as a missing audio endpoint; every other exception
    /// during start is rethrown.
    /// </summary>
    private const int ElementNotFoundHResult = unchecked((int)0x80070490);
    private readonly ILogger _logger;
    private readonly Func<AudioMode, IWaveIn> _createCapture;
    private readonly bool _requireEndpoint;
    private IWaveIn? _capture;

    public event EventHandler<PcmFrame>? FrameArrived;

    public WasapiCapturer(ILogger logger, bool requireEndpoint = false)
        : this(logger, CreateCapture, requireEndpoint)
    {
    }

    internal WasapiCapturer(ILogger logger, Func<AudioMode, IWaveIn> createCapture, bool requireEndpoint = false)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<WasapiCapturer>();
        _createCapture = createCapture;
        _requireEndpoint = requireEndpoint;
    }

    private readonly Stopwatch _clock = new();

    public Task StartAsync(AudioMode mode, CancellationToken ct)
    {
        // Only one capture may be active; a second start without StopAsync in between throws.
        if (_capture is not null)
            throw new InvalidOperationException("WasapiCapturer: 이미 StartAsync 호출됨 (재시작은 Stop 후)");
        ct.ThrowIfCancellationRequested();
        try
        {
            _capture = _createCapture(mode);
            _logger.Information("WASAPI {Mode} 시작 format={Format}", mode, FormatOf(_capture.WaveFormat));
            // The handler is attached and the clock restarted before StartRecording, so the first
            // buffer is not lost and its timestamp is near zero.
            _capture.DataAvailable += OnDataAvailable;
            _clock.Restart();
            _capture.StartRecording();
        }
        catch (COMException ex) when (ex.HResult == ElementNotFoundHResult)
        {
            (_capture as IDisposable)?.Dispose();
            // Clearing _capture lets a later StartAsync pass the already-started check.
            _capture = null;
            // In the optional case StartAsync returns normally with no capture, so no frames
            // arrive and StopAsync returns at once.
            if (_requireEndpoint)
                throw new NotSupportedException("Requested audio endpoint unavailable", ex);
            _logger.Warning("WASAPI {Mode} 기본 endpoint 없음 — 오디오 없이 화면공유 계속", mode);
        }
        catch
        {
            (_capture as IDisposable)?.Dispose();
            _capture = null;
            throw;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Microphone uses the default capture device for the Communications role. SystemLoopback
    /// records what the default render device plays for the Multimedia role. Any other mode throws,
    /// and StartAsync's general catch rethrows it.
    /// </summary>
    private static IWaveIn CreateCapture(AudioMode mode)
    {
        using var enumerator = new MMDeviceEnumerator();
        return mode switch
        {
            AudioMode.Microphone => new WasapiCapture(enumerator
                .GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)),
            AudioMode.SystemLoopback => new WasapiLoopbackCapture(enumerator
                .GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "지원하지 않는 AudioMode"),
        };
    }

    public Task StopAsync(CancellationToken ct)
    {
        // Calling StopAsync again, or after a start that found no endpoint, does nothing.
        if (_capture is null) return Task.CompletedTask;
        try
        {
            _capture.DataAvailable -= OnDataAvailable;
            _capture.StopRecording();
        }
        finally
        {
            // The capture is disposed and cleared even when StopRecording throws.
            _capture.Dispose();
            _capture = null;
            _clock.Stop();
            _logger.Information("WASAPI 정지");
        }
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // StopAsync 레이스 대비: DataAvailable 핸들러 등록 해제 이전에 도착할 수 있는 콜백 — StopAsync가 _capture를 null로 만든 뒤엔 발행 금지
        var cap = _capture;
        // Reading _capture into a local keeps the format reads below on one object even if
        // StopAsync clears the field meanwhile.
        if (cap is null || e.BytesRecorded <= 0) return;
        // Only BytesRecorded bytes are copied into a new array, so each frame owns its data apart
        // from the event's buffer.
        var bytes = new byte[e.BytesRecorded];
        Buffer.BlockCopy(e.Buffer, 0, bytes, 0, e.BytesRecorded);
        // The timestamp is taken when the buffer arrives, measured from the last StartAsync.
        FrameArrived?.Invoke(this, new PcmFrame(
            bytes,
            cap.WaveFormat.SampleRate,
            cap.WaveFormat.Channels,
            cap.WaveFormat.BitsPerSample,
            _clock.Elapsed));
    }

    private static string FormatOf(WaveFormat f) =>
        $"{f.Encoding} {f.SampleRate}Hz {f.BitsPerSample}bit {f.Channels}ch";
}
