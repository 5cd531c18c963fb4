namespace AlvaTo.Student.UI.Checkin.Sensors;

using System.Runtime.Versioning;
using Serilog;
using Vortice.MediaFoundation;

/// <summary>
/// 체크인 사진 단계의 카메라 미리보기. 첫 번째 카메라를 Media Foundation 소스 리더로 열어
/// RGB32 640×480 프레임을 작업 스레드에서 읽고, <see cref="Rgb32CameraFrameReader"/> 로 사본을 만들어
/// <see cref="FrameAvailable"/> 로 낸다.
/// </summary>
[SupportedOSPlatform("windows6.1")]
public sealed class CameraPreviewSource : IDisposable
{
    private const int Width = 640;
    private const int Height = 480;
    private const int FramesPerSecond = 30;

    private readonly ILogger _logger;
    private readonly object _gate = new();
    private CancellationTokenSource? _stop;
    private Thread? _thread;
    private volatile bool _isRunning;
    private volatile DeviceAvailability _availability = DeviceAvailability.Unknown;

    /// <param name="logger">체크인 전용 로그 기록기.</param>
    public CameraPreviewSource(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<CameraPreviewSource>();
    }

    /// <summary>작업 스레드에서 프레임마다 발생한다.</summary>
    public event EventHandler<CameraFrame>? FrameAvailable;

    /// <summary>마지막 시작 시도의 장치 상태. 프레임이 오기 시작하면 Ready.</summary>
    public DeviceAvailability Availability => _availability;

    /// <summary>읽기 스레드가 도는 동안 참.</summary>
    public bool IsRunning => _isRunning;

    /// <summary>미리보기를 시작한다. 이미 돌고 있으면 아무것도 하지 않는다.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_thread is not null) return;
            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            _isRunning = true;
            _availability = DeviceAvailability.Unknown;
            _thread = new Thread(() => ReadLoop(token)) { IsBackground = true, Name = "checkin-camera-preview" };
            _thread.Start();
        }
    }

    /// <summary>미리보기를 멈추고 카메라를 놓는다.</summary>
    public void Stop()
    {
        Thread? thread;
        lock (_gate)
        {
            thread = _thread;
            _thread = null;
            _stop?.Cancel();
        }
        // 현재 읽기가 끝나면 스레드가 스스로 장치를 정리한다.
        if (thread is not null && thread != Thread.CurrentThread) thread.Join();
    }

    private void ReadLoop(CancellationToken ct)
    {
        var started = false;
        IMFMediaSource? source = null;
        IMFSourceReader? reader = null;
        try
        {
            MediaFactory.MFStartup(true).CheckError();
            started = true;
            using (var devices = MediaFactory.MFEnumVideoDeviceSources())
            {
                var first = devices.FirstOrDefault();
                if (first is null)
                {
                    _availability = DeviceAvailability.NoDevice;
                    return;
                }
                source = first.ActivateObject<IMFMediaSource>();
            }
            using (var attributes = MediaFactory.MFCreateAttributes(1))
            {
                // 비디오 처리기를 켜야 카메라 고유 형식이 RGB32 로 변환된다.
                attributes.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u);
                reader = MediaFactory.MFCreateSourceReaderFromMediaSource(source, attributes);
            }
            using (var type = MediaFactory.MFCreateMediaType())
            {
                type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                type.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                MediaFactory.MFSetAttributeSize(type, MediaTypeAttributeKeys.FrameSize, Width, Height).CheckError();
                MediaFactory.MFSetAttributeRatio(type, MediaTypeAttributeKeys.FrameRate, FramesPerSecond, 1).CheckError();
                reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, type);
            }
            while (!ct.IsCancellationRequested)
            {
                using var sample = reader.ReadSample(SourceReaderIndex.FirstVideoStream, 0, out _, out var flags, out _);
                if ((flags & (SourceReaderFlag.Error | SourceReaderFlag.EndOfStream)) != 0)
                {
                    _logger.Warning("체크인 카메라 스트림 종료 flags={Flags}", flags);
                    break;
                }
                if (sample is null) continue;
                using var buffer = sample.ConvertToContiguousBuffer();
                // 비디오 처리기 출력은 위에서 아래로 놓인 행이라 stride 는 폭 × 4 다.
                var frame = Rgb32CameraFrameReader.Read(buffer, Width, Height, Width * 4);
                if (frame is null) continue;
                _availability = DeviceAvailability.Ready;
                FrameAvailable?.Invoke(this, frame);
            }
        }
        catch (SharpGen.Runtime.SharpGenException ex)
        {
            _availability = CameraErrorMapper.FromHResult(ex.ResultCode.Code);
            _logger.Warning("체크인 카메라 미리보기 실패 hr=0x{Hr:X8} → {Availability}", ex.ResultCode.Code, _availability);
        }
        catch (Exception ex)
        {
            _availability = DeviceAvailability.Unknown;
            _logger.Warning(ex, "체크인 카메라 미리보기 중 예기치 못한 오류");
        }
        finally
        {
            reader?.Dispose();
            source?.Shutdown();
            source?.Dispose();
            if (started)
            {
                try { MediaFactory.MFShutdown().CheckError(); }
                catch (Exception ex) { _logger.Debug(ex, "MFShutdown 실패(무시)"); }
            }
            _isRunning = false;
        }
    }

    public void Dispose() => Stop();
}
