/*
 * Encodes NV12 Direct3D 11 textures to H.264 with a Media Foundation transform and raises each
 * encoded access unit through FrameEncoded. StartAsync starts Media Foundation and activates the
 * first usable encoder. For an asynchronous hardware transform it also unlocks it and attaches a
 * DXGI device manager. It then sets the output type before the input type and applies CodecAPI
 * tuning. EncodeAsync either runs ProcessInput and ProcessOutput inline, or queues the sample for
 * an event callback that feeds input on NeedInput and drains on HaveOutput, under a shared lock.
 * Both paths end in RaiseOutputSample, while StopAsync and a failed StartAsync both end in
 * ReleaseTransform.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Serilog;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;
using MapFlags = Vortice.Direct3D11.MapFlags;
using ResultCode = Vortice.MediaFoundation.ResultCode;

namespace AlvaTo.ScreenShare.Worker.Encoding.MediaFoundation;

/// <summary>
/// Vortice.MediaFoundation 기반 H.264 encoder.
///
/// 설계:
///   - <see cref="IVideoEncoder"/> 시그니처 그대로
///   - 입력: <see cref="ID3D11Texture2D"/> (NV12, capture pipeline GPU texture)
///   - 출력: <see cref="EncodedVideoFrame"/> (Annex B H.264 NAL)
///   - preferHardware 시 hardware encoder MFT — async HW MFT 는 MF_TRANSFORM_ASYNC_UNLOCK + event loop,
///     DXGI device manager attach
///   - 그 외에는 sync (software) MFT
///   - HW 경로는 <c>MFCreateDXGISurfaceBuffer</c> 로 GPU texture 를 IMFMediaBuffer 로 wrap (zero-copy),
///     SW 경로는 staging texture 를 거쳐 sysmem NV12 buffer 로 복사
///
/// <b>Video only</b>: `MFT_CATEGORY_VIDEO_ENCODER` 만 enumerate 한다.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class H264Encoder : IVideoEncoder, IAsyncDisposable
{
    /// <summary>MFT_CATEGORY_VIDEO_ENCODER (해시는 제공 헤더 mftransform.h 참조).</summary>
    private static readonly Guid s_videoEncoderCategory = TransformCategoryGuids.VideoEncoder;

    /// <summary>ID3D11Texture2D IID 캐시 — MFCreateDXGISurfaceBuffer 호출 시 매번 typeof 비용 회피.</summary>
    private static readonly Guid s_d3d11Texture2DIid = typeof(ID3D11Texture2D).GUID;

    /// <summary>
    /// H.264 profile_idc 66 (Baseline), written as the output type's profile attribute in
    /// ConfigureOutputType.
    /// </summary>
    private const uint EAVEncH264VProfileBase = 66u;

    /// <summary>100 ns 단위 1초 — sample duration 계산용.</summary>
    private const long OneSecondTicks = 10_000_000L;

    /// <summary>'NV12' FourCC — sysmem 2D media buffer 생성용.</summary>
    private const int FourCcNv12 = 842094158;

    /// <summary>MFT_OUTPUT_STREAM_PROVIDES_SAMPLES.</summary>
    private const int MftOutputStreamProvidesSamples = 0x100;

    /// <summary>METransformNeedInput event type.</summary>
    private const uint MeTransformNeedInput = 601u;

    /// <summary>METransformHaveOutput event type.</summary>
    private const uint MeTransformHaveOutput = 602u;

    /// <summary>MF_MT_MAX_KEYFRAME_SPACING — keyframe 최대 간격.</summary>
    private static readonly Guid s_maxKeyFrameSpacing = new("C16EB52B-73A1-476F-8D62-839D6A020652");

    /// <summary>
    /// MF_TRANSFORM_ASYNC_UNLOCK key — async HW MFT 사용 전 TRUE 로 설정해야 한다.
    /// </summary>
    private static readonly Guid s_mfTransformAsyncUnlock = TransformAttributeKeys.TransformAsyncUnlock;

    /// <summary>
    /// Owns the source textures; used to create the staging texture, to copy and map through its
    /// immediate context, and to reset the DXGI device manager.
    /// </summary>
    private readonly ID3D11Device _device;
    /// <summary>
    /// Supplies frame size, fps, bitrate and keyframe interval, plus the Rid stamped on every
    /// output frame and log line.
    /// </summary>
    private readonly SimulcastLayerSpec _layer;
    private readonly ILogger _logger;
    /// <summary>
    /// True selects hardware-flagged enumeration and the DXGI surface input path; false selects
    /// synchronous transforms and the system-memory copy path.
    /// </summary>
    private readonly bool _preferHardware;

    /// <summary>
    /// Null before StartAsync and after ReleaseTransform; the async handlers recheck it under
    /// _asyncTransformLock because ReleaseTransform clears it under that lock.
    /// </summary>
    private IMFTransform? _transform;
    /// <summary>
    /// Assigned only after the manager was reset and handed to the transform, so ReleaseTransform
    /// disposes only a manager the transform received.
    /// </summary>
    private IMFDXGIDeviceManager? _deviceManager;
    /// <summary>
    /// Created lazily on the first software-path frame and reused for later frames, since its size
    /// follows the fixed layer.
    /// </summary>
    private ID3D11Texture2D? _stagingTexture;
    /// <summary>
    /// Pairs the MFStartup in StartAsync with one MFShutdown in ReleaseTransform, including when
    /// StartAsync fails after startup.
    /// </summary>
    private bool _mfStarted;
    private string? _selectedEncoderName;
    /// <summary>
    /// Count of submitted frames; TryForceKeyFrameIfDue tests it modulo _gopSize, and
    /// ReleaseTransform resets it to zero.
    /// </summary>
    private long _inputFrameCount;

    /// <summary>async HW MFT 감지 결과 — event loop 경로 분기.</summary>
    private bool _isAsyncMft;

    /// <summary>async MFT event loop — IMFMediaEventGenerator + 백그라운드 input queue.</summary>
    private IMFMediaEventGenerator? _eventGenerator;
    /// <summary>
    /// Its callback runs OnAsyncMftEvent; it is passed to every BeginGetEvent and dropped in
    /// ReleaseTransform.
    /// </summary>
    private MfAsyncCallbackBridge? _asyncCallback;
    /// <summary>
    /// Holds at most 16 frames between EncodeAsync and the NeedInput handler; when full,
    /// EncodeAsync discards the oldest frame instead of blocking.
    /// </summary>
    private BlockingCollection<AsyncFrame>? _asyncInputQueue;
    /// <summary>
    /// Volatile because it is written on the caller's thread and read on the Media Foundation
    /// callback thread to stop re-arming BeginGetEvent.
    /// </summary>
    private volatile bool _asyncShutdown;
    /// <summary>
    /// Read once at start so HandleHaveOutput does not query stream info per event; true means the
    /// transform allocates output samples itself.
    /// </summary>
    private bool _asyncProvidesSamples;
    /// <summary>
    /// Output buffer size for the async path: at least 64 KiB, or 256 KiB when the stream info
    /// query failed.
    /// </summary>
    private int _asyncOutBufSize;

    /// <summary>transform 호출과 해제를 직렬화하는 lock, 및 아직 입력을 받지 못한 NeedInput 요청 수.</summary>
    private readonly object _asyncTransformLock = new();
    /// <summary>
    /// Incremented when a NeedInput event found no frame within 100 ms. Each queued frame then
    /// spends one count. E.g. two timed-out events followed by three enqueued frames feed the first
    /// two immediately and leave the third queued.
    /// </summary>
    private int _pendingNeedInput;

    /// <summary>async event loop 으로 넘기는 input sample 과 그 buffer.</summary>
    private readonly record struct AsyncFrame(IMFSample Sample, IMFMediaBuffer Buffer, TimeSpan Timestamp);

    /// <summary>
    /// Frame count and Stopwatch window start for the periodic output-rate log; a start of zero
    /// means no window has begun yet.
    /// </summary>
    private long _diagOutputCount;
    private long _diagOutputWindowStartTicks;
    /// <summary>
    /// Set to 1 by RequestKeyframe from any thread and atomically cleared by TryForceKeyFrameIfDue,
    /// so one request yields one forcing attempt.
    /// </summary>
    private int _forceKeyframePending;
    /// <summary>
    /// Null when the transform exposes no CodecAPI; forced keyframes, GOP and low-latency settings
    /// are then skipped.
    /// </summary>
    private MediaFoundationCodecApiHandle? _codecApi;
    /// <summary>
    /// Each of these flags limits a log message to once per instance; ReleaseTransform does not
    /// reset them, so a restart does not log them again.
    /// </summary>
    private bool _loggedCodecApiKeyframe;
    private bool _loggedCodecApiFailure;
    private bool _loggedGopConfiguration;

    /// <summary>
    /// Most recent SPS and PPS seen in output, each stored behind a 4-byte start code; they outlive
    /// ReleaseTransform and are prepended to keyframes that carry neither.
    /// </summary>
    private byte[]? _cachedSps;
    private byte[]? _cachedPps;

    /// <summary>
    /// Frames per GOP, clamped to at least 1 in ConfigureOutputType so the modulo in
    /// TryForceKeyFrameIfDue cannot divide by zero.
    /// </summary>
    private int _gopSize = 1;
    /// <summary>
    /// MinValue means no keyframe has been output yet, which keeps the time-based keyframe check
    /// off until the first one.
    /// </summary>
    private TimeSpan _lastKeyframeTimestamp = TimeSpan.MinValue;

    /// <summary>
    /// Only stores dependencies; no Media Foundation work happens until StartAsync.
    /// </summary>
    public H264Encoder(
        ID3D11Device device,
        SimulcastLayerSpec layer,
        ILogger logger,
        bool preferHardware)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _layer = layer ?? throw new ArgumentNullException(nameof(layer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _preferHardware = preferHardware;
    }

    public SimulcastLayerSpec Layer => _layer;

    /// <summary>
    /// Raised on the thread that produced the output: the EncodeAsync caller on the synchronous
    /// path, or the Media Foundation callback thread on the async path.
    /// </summary>
    public event EventHandler<EncodedVideoFrame>? FrameEncoded;

    public Task StartAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Releases any earlier transform first, so a repeated StartAsync replaces the previous
        // encoder and balances its MFStartup.
        ReleaseTransform();

        // Clears the flag that ReleaseTransform just set; otherwise the async callbacks would
        // return at once.
        _asyncShutdown = false;

        MFStartup().CheckError();
        _mfStarted = true;

        try
        {
            // Hardware mode asks only for hardware transforms, which may be asynchronous; software
            // mode asks only for synchronous ones, and async detection below runs only in hardware
            // mode.
            EnumFlag flags = _preferHardware
                ? EnumFlag.HardwareMft | EnumFlag.SortAndFilter
                : EnumFlag.SyncMft | EnumFlag.SortAndFilter;

            // Filters on output type only; the null input type in the call below lets enumeration
            // match any input format.
            RegisterTypeInfo outputInfo = new RegisterTypeInfo
            {
                GuidMajorType = MediaTypeGuids.Video,
                GuidSubtype = VideoFormatGuids.H264,
            };

            // SortAndFilter — MFTEnumEx 자체가 system score 기준 sorted 결과 반환. enumerate 순서 = best-first.
            using IMFActivateCollection activates = MFTEnumEx(
                s_videoEncoderCategory,
                (uint)flags,
                null,
                outputInfo);

            // Throws when no candidate activates; the outer catch then releases Media Foundation
            // before rethrowing.
            _transform = ActivateFirstUsable(activates)
                ?? throw new InvalidOperationException(
                    $"H.264 encoder MFT 를 찾지 못함 (preferHardware={_preferHardware}, layer={_layer.Rid})");

            // HW MFT: async 여부 감지 후 async 이면 MF_TRANSFORM_ASYNC_UNLOCK 설정 + event loop 준비.
            if (_preferHardware)
            {
                _isAsyncMft = IsAsyncMft(_transform);
                if (_isAsyncMft)
                {
                    // async MFT 는 unlock 전에는 사용할 수 없다. 실패는 무시하나 로그.
                    try
                    {
                        // Value 1 stands for TRUE.
                        _transform.Attributes.Set(s_mfTransformAsyncUnlock, 1u);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(ex, "MF_TRANSFORM_ASYNC_UNLOCK set 실패 layer={Rid}", _layer.Rid);
                    }

                    // QI IMFMediaEventGenerator (캐시 + event loop 시작).
                    nint transformPtr = _transform.NativePointer;
                    Guid iidEventGen = AsyncMftInterop.IID_IMFMediaEventGenerator;
                    // Queries the event generator from the native pointer; GetObjectForIUnknown
                    // takes its own reference, so the QueryInterface reference is released
                    // immediately.
                    if (Marshal.QueryInterface(transformPtr, in iidEventGen, out nint egenPtr) == 0
                        && egenPtr != IntPtr.Zero)
                    {
                        _eventGenerator = (IMFMediaEventGenerator)Marshal.GetObjectForIUnknown(egenPtr);
                        Marshal.Release(egenPtr);
                    }
                    else
                    {
                        _logger.Warning("IMFMediaEventGenerator QI 실패 — async event loop 비활성, sync fallback layer={Rid}", _layer.Rid);
                        // Without an event generator, the transform is driven by the synchronous
                        // loop in EncodeAsync.
                        _isAsyncMft = false;
                    }

                    if (_isAsyncMft)
                    {
                        _asyncInputQueue = new BlockingCollection<AsyncFrame>(boundedCapacity: 16);
                        // The callback is created here but armed only after media types and start
                        // messages, so no event is handled before configuration is complete.
                        _asyncCallback = new MfAsyncCallbackBridge(OnAsyncMftEvent);
                        _logger.Information("async HW MFT event loop 활성화 layer={Rid}", _layer.Rid);
                    }
                }

                // A failed attach throws and aborts StartAsync in the synchronous hardware case;
                // in the async case the failure is only logged.
                if (!_isAsyncMft)
                {
                    // sync HW MFT: DXGI manager 부착
                    AttachDxgiDeviceManager(_transform);
                }
                else
                {
                    // async HW MFT도 D3D manager 부착 시도 — 실패 시 warning 로깅 후 계속 진행.
                    try
                    {
                        AttachDxgiDeviceManager(_transform);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(
                            "async HW MFT — D3D manager attach 실패 (system memory fallback) layer={Rid} type={Type}",
                            _layer.Rid,
                            ex.GetType().Name);
                    }
                }
            }

            // Output type goes first; ConfigureOutputType also acquires CodecAPI and applies GOP
            // and low-latency settings before the input type is set.
            ConfigureOutputType(_transform);
            ConfigureInputType(_transform);

            // BEGIN_STREAMING + START_OF_STREAM — 일부 MFT 는 거부하므로 실패는 무시.
            try
            {
                _transform.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "BeginStreaming 메시지 실패 — ignored (SW MFT 일 가능성)");
            }

            try
            {
                _transform.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "StartOfStream 메시지 실패 — ignored");
            }

            // async event loop 시작 — 첫 BeginGetEvent 호출로 callback 등록 후 백그라운드 thread에서 처리.
            if (_isAsyncMft && _eventGenerator is not null && _asyncCallback is not null)
            {
                // OutputStreamInfo 사전 조회 (HandleHaveOutput 버퍼 크기 결정)
                try
                {
                    // Read once for the async path; the synchronous path reads it on every
                    // EncodeAsync call instead.
                    OutputStreamInfo outInfo = _transform.GetOutputStreamInfo(0);
                    _asyncProvidesSamples = (outInfo.Flags & MftOutputStreamProvidesSamples) != 0;
                    _asyncOutBufSize = Math.Max(outInfo.Size, 64 * 1024);
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "async path: GetOutputStreamInfo 실패 layer={Rid}", _layer.Rid);
                    _asyncProvidesSamples = false;
                    _asyncOutBufSize = 256 * 1024;
                }

                // Arms the first event, and each handled event re-arms through ScheduleNextEvent;
                // a failure here is only logged and StartAsync still completes.
                int beginHr = _eventGenerator.BeginGetEvent(_asyncCallback, null);
                if (beginHr != 0)
                {
                    _logger.Warning("async path: 첫 BeginGetEvent 실패 hr=0x{Hr:X8} layer={Rid}", beginHr, _layer.Rid);
                }
                else
                {
                    _logger.Information("async path: event loop 시작 layer={Rid}", _layer.Rid);
                }
            }

            _logger.Information(
                "H.264 encoder MFT 준비 완료 layer={Rid} mode={Mode} encoder={Encoder} size={W}x{H} fps={Fps} bitrate={Bitrate}",
                _layer.Rid,
                _preferHardware ? "hw" : "sw",
                _selectedEncoderName ?? "(unnamed)",
                _layer.TargetWidth,
                _layer.TargetHeight,
                _layer.Fps,
                _layer.MaxBitrateBps);
        }
        catch
        {
            // Undoes partial setup, including MFShutdown, before rethrowing.
            ReleaseTransform();
            throw;
        }

        return Task.CompletedTask;
    }

    public Task EncodeAsync(
        ID3D11Texture2D sourceTexture,
        TimeSpan timestamp,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sourceTexture);
        ct.ThrowIfCancellationRequested();

        // Checked before any input buffer is created, so a stopped encoder allocates nothing.
        if (_transform is null)
        {
            throw new InvalidOperationException("EncodeAsync 는 StartAsync 성공 후에만 호출 가능");
        }

        // HW/SW 분리 buffer 생성 — HW MFT 는 GPU texture 를 wrap 한 DXGI surface buffer,
        // SW MFT 는 staging texture 를 거친 sysmem NV12 buffer 사용.
        IMFMediaBuffer encoderInputBuffer = _preferHardware
            ? MFCreateDXGISurfaceBuffer(s_d3d11Texture2DIid, sourceTexture, 0, false)
            : CreateSystemMemoryNv12Buffer(sourceTexture);

        // async HW MFT는 백그라운드 event loop thread가 ProcessInput 호출.
        // EncodeAsync는 sample을 input queue에 등록해 즉시 반환 — sample/buffer 해제는 queue 소비 측이 담당.
        if (_isAsyncMft && _asyncInputQueue is not null && !_asyncShutdown)
        {
            // The queued frame takes over sample and buffer. Whichever code removes it
            // (HandleNeedInput, FeedPendingAsyncInput, the drop below or ReleaseTransform)
            // disposes both.
            IMFSample? queuedSample = null;
            try
            {
                queuedSample = MFCreateSample();
                queuedSample.AddBuffer(encoderInputBuffer);
                queuedSample.SampleTime = timestamp.Ticks;
                // Duration in 100 ns units, e.g. 30 fps gives 10,000,000 / 30 = 333,333; Math.Max
                // avoids dividing by zero when Fps is 0.
                queuedSample.SampleDuration = OneSecondTicks / Math.Max(1, _layer.Fps);

                // Runs before the count increments. With _gopSize 30 the check sees counts 0, 1,
                // …, so the 31st submitted frame (count 30) and every 30th after it are due.
                TryForceKeyFrameIfDue(timestamp);

                Interlocked.Increment(ref _inputFrameCount);

                // Timeout 0 makes the add non-blocking, so the capture caller does not wait on the
                // encoder.
                if (!_asyncInputQueue.TryAdd(new AsyncFrame(queuedSample, encoderInputBuffer, timestamp), 0, CancellationToken.None))
                {
                    // 큐가 가득하면 가장 오래된 frame drop (real-time 인코딩, latency 우선)
                    if (_asyncInputQueue.TryTake(out AsyncFrame old, 0, CancellationToken.None))
                    {
                        // The dropped frame never reaches ProcessInput, so its sample and buffer
                        // are released here.
                        old.Sample.Dispose();
                        old.Buffer.Dispose();
                    }
                    // Retries once after the oldest frame was removed.
                    _asyncInputQueue.TryAdd(new AsyncFrame(queuedSample, encoderInputBuffer, timestamp), 0, CancellationToken.None);
                }
                // Serves NeedInput events that timed out earlier, since their handler is no longer
                // waiting for this frame.
                FeedPendingAsyncInput();
                return Task.CompletedTask;
            }
            catch
            {
                // Releases sample and buffer when building or queuing the frame throws, then
                // rethrows.
                queuedSample?.Dispose();
                encoderInputBuffer.Dispose();
                throw;
            }
        }

        // Synchronous path: submit one frame, drain all output it produced before returning, and
        // release the input in finally.
        IMFSample?inputSample = null;
        try
        {
            inputSample = MFCreateSample();
            inputSample.AddBuffer(encoderInputBuffer);
            inputSample.SampleTime = timestamp.Ticks;
            inputSample.SampleDuration = OneSecondTicks / Math.Max(1, _layer.Fps);

            TryForceKeyFrameIfDue(timestamp);

            Interlocked.Increment(ref _inputFrameCount);

            // Uses input stream 0 only; if ProcessInput throws, the finally block still releases
            // the input.
            _transform.ProcessInput(0, inputSample, 0);

            // drain until NeedMoreInput
            OutputStreamInfo outInfo = _transform.GetOutputStreamInfo(0);
            // Queried per frame; when the transform provides samples, no buffer is allocated and
            // Sample stays null for the transform to fill.
            bool providesSamples = (outInfo.Flags & MftOutputStreamProvidesSamples) != 0;
            // At least 64 KiB, even if the transform reports a smaller or zero size.
            int outBufSize = Math.Max(outInfo.Size, 64 * 1024);

            // Each pass yields at most one output sample; the loop ends when the transform asks
            // for more input.
            while (true)
            {
                IMFSample?outSample = null;
                IMFMediaBuffer?outBuffer = null;

                if (!providesSamples)
                {
                    outBuffer = MFCreateMemoryBuffer(outBufSize);
                    outSample = MFCreateSample();
                    outSample.AddBuffer(outBuffer);
                }

                OutputDataBuffer outputDataBuffer = new()
                {
                    StreamID = 0,
                    Sample = outSample,
                    Status = 0,
                    Events = null,
                };

                // The result is inspected rather than thrown, so NeedMoreInput and StreamChange
                // can act as control flow.
                Result hr = _transform.ProcessOutput(ProcessOutputFlags.None, 1, ref outputDataBuffer, out _);

                // Normal exit: all output for this input has been drained.
                if (hr == ResultCode.TransformNeedMoreInput)
                {
                    outSample?.Dispose();
                    outBuffer?.Dispose();
                    break;
                }

                // Discards this pass's buffers and calls ProcessOutput again without renegotiating
                // the output type.
                if (hr == ResultCode.TransformStreamChange)
                {
                    // 출력 media type 변경 — 본 layer 의 size/fps 는 StartAsync 에서 고정했으므로 발생 불확률 낮음.
                    // 발생 시 단순 무시 후 다음 호출에 회복 (RFC 6184 §6.2.9).
                    outSample?.Dispose();
                    outBuffer?.Dispose();
                    continue;
                }

                try
                {
                    // Any other failure is thrown after freeing this pass's buffers.
                    hr.CheckError();
                }
                catch
                {
                    outSample?.Dispose();
                    outBuffer?.Dispose();
                    throw;
                }

                // Success without a sample also ends the drain.
                if (outputDataBuffer.Sample is null)
                {
                    outSample?.Dispose();
                    outBuffer?.Dispose();
                    break;
                }

                // Every output drained here carries this call's input timestamp, unlike the async
                // path, which reads the output sample's own time.
                RaiseOutputSample(outputDataBuffer.Sample, timestamp);

                // Releases the returned sample, any event collection and the buffer allocated by
                // this pass.
                outputDataBuffer.Sample.Dispose();
                outputDataBuffer.Events?.Dispose();
                outBuffer?.Dispose();
            }
        }
        finally
        {
            inputSample?.Dispose();
            encoderInputBuffer.Dispose();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// async MFT event 처리 (백그라운드 MTA thread에서 호출).
    ///
    /// IMFMediaEventGenerator.EndGetEvent로 IMFMediaEvent 획득 → GetType_ 으로 METransformNeedInput(601)/
    /// METransformHaveOutput(602) 분기 → 각각 HandleNeedInput/HandleHaveOutput. event 처리 후
    /// _eventGenerator.BeginGetEvent 로 재등록 (탈출 조건: _asyncShutdown).
    /// </summary>
    private void OnAsyncMftEvent(IntPtr pAsyncResult)
    {
        // Checked first, so callbacks that arrive after ReleaseTransform neither touch the
        // released generator nor re-arm.
        if (_asyncShutdown || _eventGenerator is null) return;

        // EndGetEvent needs the async result handed to this callback in order to return the event.
        int hr = _eventGenerator.EndGetEvent(pAsyncResult, out IntPtr eventPtr);
        if (hr != 0 || eventPtr == IntPtr.Zero)
        {
            _logger.Warning("async path: EndGetEvent 실패 hr=0x{Hr:X8} layer={Rid}", hr, _layer.Rid);
            return;
        }

        uint evType = 0;
        try
        {
            // The wrapper holds its own reference, so the raw event pointer is released on both
            // the failure and success paths.
            IMFMediaEvent ev = (IMFMediaEvent)Marshal.GetObjectForIUnknown(eventPtr);
            ev.GetType_(out evType);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "async path: GetType_ 예외 layer={Rid}", _layer.Rid);
            Marshal.Release(eventPtr);
            // Re-arms even after a failure, so later events are still received.
            ScheduleNextEvent();
            return;
        }
        Marshal.Release(eventPtr);

        try
        {
            // Event types other than NeedInput and HaveOutput are ignored, but the loop still
            // re-arms.
            if (evType == MeTransformNeedInput)
            {
                HandleNeedInput();
            }
            else if (evType == MeTransformHaveOutput)
            {
                HandleHaveOutput();
            }
        }
        catch (Exception ex)
        {
            // Handler exceptions are logged and swallowed so that the event loop keeps running.
            _logger.Warning(ex, "async path: event handler 예외 type={Type} layer={Rid}", evType, _layer.Rid);
        }

        ScheduleNextEvent();
    }

    private void ScheduleNextEvent()
    {
        // Stops re-arming once shutdown is flagged or the generator is gone; this is how the event
        // loop ends.
        if (_asyncShutdown || _eventGenerator is null || _asyncCallback is null) return;
        try
        {
            // If this fails, no further callback is registered, and the loop stops after the log
            // line.
            int hr = _eventGenerator.BeginGetEvent(_asyncCallback, null);
            if (hr != 0)
            {
                // MF_E_SHUTDOWN(0xC00D3E85)은 StopAsync 직후 정상 발생
                _logger.Debug("async path: BeginGetEvent 재호출 hr=0x{Hr:X8} layer={Rid}", hr, _layer.Rid);
            }
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "async path: ScheduleNextEvent 예외 layer={Rid}", _layer.Rid);
        }
    }

    private void HandleNeedInput()
    {
        if (_asyncInputQueue is null || _transform is null) return;
        // The 100 ms wait blocks the MF callback thread. If no frame arrives in time this
        // NeedInput is kept as pending, and the next queued frame is fed for it.
        if (!_asyncInputQueue.TryTake(out AsyncFrame frame, millisecondsTimeout: 100))
        {
            // Incremented under the transform lock because FeedPendingAsyncInput reads and
            // decrements it under the same lock.
            lock (_asyncTransformLock) { _pendingNeedInput++; }
            // Checks again at once in case a frame was queued between the timeout and the
            // increment.
            FeedPendingAsyncInput();
            return; // timeout → 다음 event 루프 진행
        }
        // ProcessInput runs under the lock so it cannot overlap ProcessOutput on another thread or
        // disposal in ReleaseTransform.
        lock (_asyncTransformLock)
        {
            try
            {
                // Null-conditional because ReleaseTransform may have cleared the transform while
                // this thread waited on the queue.
                _transform?.ProcessInput(0, frame.Sample, 0);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "async path: ProcessInput 실패 layer={Rid}", _layer.Rid);
            }
            finally
            {
                // Input is released whether or not ProcessInput accepted it; a rejected frame is
                // simply dropped.
                frame.Sample.Dispose();
                frame.Buffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Called after each enqueue in EncodeAsync and after a NeedInput timeout; it feeds one queued
    /// frame per outstanding NeedInput without blocking.
    /// </summary>
    private void FeedPendingAsyncInput()
    {
        lock (_asyncTransformLock)
        {
            // Stops when no request is outstanding, the transform or queue is gone, or the queue
            // is empty; the zero timeout keeps the lock hold short.
            while (_pendingNeedInput > 0 && _transform is not null && _asyncInputQueue is not null
                   && _asyncInputQueue.TryTake(out AsyncFrame frame, 0))
            {
                _pendingNeedInput--;
                try { _transform.ProcessInput(0, frame.Sample, 0); }
                catch (Exception ex) { _logger.Warning(ex, "async path: ProcessInput 실패 layer={Rid}", _layer.Rid); }
                finally
                {
                    frame.Sample.Dispose();
                    frame.Buffer.Dispose();
                }
            }
        }
    }

    private void HandleHaveOutput()
    {
        if (_transform is null) return;

        IMFSample? outSample = null;
        IMFMediaBuffer? outBuffer = null;
        // Allocated outside the lock, so the locked section covers only the ProcessOutput call.
        if (!_asyncProvidesSamples)
        {
            outBuffer = MFCreateMemoryBuffer(_asyncOutBufSize);
            outSample = MFCreateSample();
            outSample.AddBuffer(outBuffer);
        }

        OutputDataBuffer outputDataBuffer = new()
        {
            StreamID = 0,
            Sample = outSample,
            Status = 0,
            Events = null,
        };

        Result hr;
        lock (_asyncTransformLock)
        {
            // Rechecked under the lock because ReleaseTransform clears the transform there.
            if (_transform is null)
            {
                outSample?.Dispose();
                outBuffer?.Dispose();
                return;
            }
            hr = _transform.ProcessOutput(ProcessOutputFlags.None, 1, ref outputDataBuffer, out _);
        }
        // Neither result carries a sample, so both buffers are discarded and the next event
        // continues the cycle.
        if (hr == ResultCode.TransformNeedMoreInput || hr == ResultCode.TransformStreamChange)
        {
            outSample?.Dispose();
            outBuffer?.Dispose();
            return; // HaveOutput 후 NeedInput 다음 사이클 진행
        }
        // Other failures are logged rather than thrown, since this runs on the callback thread.
        if (hr.Failure)
        {
            _logger.Warning("async path: ProcessOutput hr=0x{Hr:X8} layer={Rid}", hr.Code, _layer.Rid);
            outSample?.Dispose();
            outBuffer?.Dispose();
            return;
        }

        if (outputDataBuffer.Sample is not null)
        {
            try
            {
                // sample time은 outputSample에서 추출
                TimeSpan ts = TimeSpan.FromTicks(outputDataBuffer.Sample.SampleTime);
                // TimeSpan ticks and Media Foundation sample times share the 100 ns unit, so no
                // scaling is needed.
                RaiseOutputSample(outputDataBuffer.Sample, ts);
            }
            catch (Exception ex)
            {
                // Catches exceptions from FrameEncoded subscribers as well, so they do not reach
                // the event loop.
                _logger.Warning(ex, "async path: RaiseOutputSample 예외 layer={Rid}", _layer.Rid);
            }
            finally
            {
                outputDataBuffer.Sample.Dispose();
                outputDataBuffer.Events?.Dispose();
            }
        }

        // The locally allocated buffer is released after the sample that referenced it.
        outBuffer?.Dispose();
    }

    /// <summary>
    /// Shared by both paths: copies the sample's bytes and decides whether it is a keyframe. It
    /// then normalises the bytes, repairs parameter sets and raises the event.
    /// </summary>
    private void RaiseOutputSample(IMFSample outSample, TimeSpan timestamp)
    {
        // Yields one buffer even when the sample holds several, so a single lock covers the whole
        // frame.
        using (IMFMediaBuffer contiguous = outSample.ConvertToContiguousBuffer())
        {
            contiguous.Lock(out nint pData, out int maxLen, out int currentLen);
            try
            {
                // Only currentLen bytes are valid; maxLen is the allocation size and goes unused.
                byte[] bytes = new byte[currentLen];
                // Empty output gives an empty array, which EnsureSpsPpsBeforeIdr returns unchanged
                // because it is shorter than 4 bytes.
                if (currentLen > 0)
                {
                    Marshal.Copy(pData, bytes, 0, currentLen);
                }

                bool isKey = false;
                try
                {
                    // The CleanPoint attribute marks a keyframe; a missing attribute throws and is
                    // read as not key.
                    isKey = outSample.GetUInt32(SampleAttributeKeys.CleanPoint) != 0;
                }
                catch
                {
                }

                // Annex B start code 보정으로 스트림 포맷 고정.
                bytes = H264AnnexB.NormalizeToAnnexB(bytes);

                // Fallback: a frame still counts as key when its bitstream holds an IDR NAL unit.
                if (!isKey && H264AnnexB.ContainsIdrNalUnit(bytes))
                {
                    isKey = true;
                }

                // Runs after normalisation because its scanner recognises only 3- and 4-byte start
                // codes.
                bytes = EnsureSpsPpsBeforeIdr(bytes, isKey);

                if (isKey)
                {
                    // Sets the reference time that TryForceKeyFrameIfDue compares with
                    // MaxKeyframeInterval.
                    _lastKeyframeTimestamp = timestamp;
                }

                // Width and height come from the layer spec, not from the bitstream.
                EncodedVideoFrame encoded = new(
                    NalUnits: bytes,
                    Timestamp: timestamp,
                    IsKeyFrame: isKey,
                    Rid: _layer.Rid,
                    Width: _layer.TargetWidth,
                    Height: _layer.TargetHeight);

                RaiseFrameEncoded(encoded);
            }
            finally
            {
                // Unlocks in finally, so an exception from a subscriber still releases the buffer
                // lock.
                contiguous.Unlock();
            }
        }
    }

    /// <summary>
    /// HW 인코더가 IDR 프레임 bitstream 에 SPS/PPS 를 빠뜨리는 현상 보정.
    ///
    /// 일부 HW encoder MFT 는 IDR 프레임 emit 시 slice NAL 만 포함하고 SPS(7)/PPS(8) 를 생략하는 경우가 있다.
    /// 파라미터 셋이 없으면 디코더(H264Sharp 등)가 실패하고 blank 화면이 발생한다.
    ///
    /// 해소 전략:
    ///  - 본 인코더 인스턴스가 한 번이라도 SPS/PPS 를 emit 한 경우 캐시.
    ///  - 이후 IDR 인데 SPS/PPS 가 없으면 캐시된 파라미터 셋을 IDR 앞에 삽입.
    ///  - SEI NAL(6) 은 제거.
    /// </summary>
    private byte[] EnsureSpsPpsBeforeIdr(byte[] data, bool isKey)
    {
        // Under 4 bytes there is no room for a start code plus a NAL header, so the data is
        // returned unfiltered and the caches are not touched.
        if (data.Length < 4) return data;

        bool hasSps = false, hasPps = false;
        var output = new MemoryStream(data.Length);
        int pos = 0;

        // The scan stops 3 bytes before the end, so the 4-byte start code test stays in bounds.
        while (pos < data.Length - 3)
        {
            int startCode = 0;
            // Testing 00 00 00 01 first keeps all four bytes in the copied range; otherwise the
            // scan would step past the first zero and match a 3-byte code one byte later.
            if (data[pos] == 0 && data[pos + 1] == 0 && data[pos + 2] == 0 && data[pos + 3] == 1)
                startCode = 4;
            else if (data[pos] == 0 && data[pos + 1] == 0 && data[pos + 2] == 1)
                startCode = 3;

            // Bytes before the first start code are skipped and not written to the output.
            if (startCode == 0)
            {
                pos++;
                continue;
            }

            int nalStart = pos + startCode;
            // A start code at the very end has no NAL header after it, so scanning stops.
            if (nalStart >= data.Length) break;

            // Defaults to the end of the buffer, so the last NAL extends to the end of the data.
            int nextPos = data.Length;
            // Searches from one byte past the header. Either 00 00 01 or 00 00 00 01 ends the NAL,
            // and nextPos lands on the first zero so the next pass sees the whole code.
            for (int i = nalStart + 1; i < data.Length - 2; i++)
            {
                if (data[i] == 0 && data[i + 1] == 0)
                {
                    if (data[i + 2] == 1)
                    {
                        nextPos = i;
                        break;
                    }
                    if (i + 3 < data.Length && data[i + 2] == 0 && data[i + 3] == 1)
                    {
                        nextPos = i;
                        break;
                    }
                }
            }

            // The low five bits of the header are nal_unit_type: e.g. 0x67 & 0x1F = 7 (SPS), 0x68
            // gives 8 (PPS), 0x65 gives 5 (IDR slice) and 0x06 gives 6 (SEI).
            byte nalType = (byte)(data[nalStart] & 0x1F);

            if (nalType == 7) // SPS
            {
                // The cache stores the NAL behind a fresh 4-byte start code whatever code it had,
                // while the output keeps the original bytes and start code; a later SPS overwrites
                // it.
                _cachedSps = new byte[4 + (nextPos - nalStart)];
                _cachedSps[0] = 0; _cachedSps[1] = 0; _cachedSps[2] = 0; _cachedSps[3] = 1;
                Array.Copy(data, nalStart, _cachedSps, 4, nextPos - nalStart);
                hasSps = true;
                output.Write(data, pos, nextPos - pos);
            }
            else if (nalType == 8) // PPS
            {
                // Same as the SPS branch; only the most recent PPS is kept.
                _cachedPps = new byte[4 + (nextPos - nalStart)];
                _cachedPps[0] = 0; _cachedPps[1] = 0; _cachedPps[2] = 0; _cachedPps[3] = 1;
                Array.Copy(data, nalStart, _cachedPps, 4, nextPos - nalStart);
                hasPps = true;
                output.Write(data, pos, nextPos - pos);
            }
            else if (nalType == 6) // SEI
            {
                // drop
            }
            else
            {
                // All other NAL types, slices included, are copied with their original start code;
                // SEI units are left out because the branch above writes nothing.
                output.Write(data, pos, nextPos - pos);
            }

            // The next pass starts on the following start code.
            pos = nextPos;
        }

        byte[] filtered = output.ToArray();

        // Prepends only for a keyframe with neither SPS nor PPS, and only after both were cached.
        // E.g. a 20-byte keyframe with a 14-byte SPS and an 8-byte PPS becomes 42 bytes: SPS, PPS,
        // frame.
        if (isKey && !hasSps && !hasPps && _cachedSps != null && _cachedPps != null)
        {
            var combined = new byte[_cachedSps.Length + _cachedPps.Length + filtered.Length];
            Buffer.BlockCopy(_cachedSps, 0, combined, 0, _cachedSps.Length);
            Buffer.BlockCopy(_cachedPps, 0, combined, _cachedSps.Length, _cachedPps.Length);
            Buffer.BlockCopy(filtered, 0, combined, _cachedSps.Length + _cachedPps.Length, filtered.Length);
            return combined;
        }

        return filtered;
    }

    /// <summary>
    /// Sends end-of-stream and flush without calling ProcessOutput again, then releases everything;
    /// DisposeAsync uses the same path.
    /// </summary>
    public Task StopAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        if (_transform is not null)
        {
            try
            {
                // Message failures are logged and do not prevent the release below.
                _transform.ProcessMessage(TMessageType.NotifyEndOfStream, UIntPtr.Zero);
                _transform.ProcessMessage(TMessageType.Flush, UIntPtr.Zero);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "H.264 encoder stop 메시지 실패 — 정리 계속 layer={Rid}", _layer.Rid);
            }
        }

        ReleaseTransform();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Disposal equals stopping; a call after StopAsync only runs ReleaseTransform over resources
    /// that are already null.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Only sets a flag; the next EncodeAsync call consumes it in TryForceKeyFrameIfDue, which acts
    /// on it through CodecAPI when present.
    /// </summary>
    public void RequestKeyframe()
    {
        Interlocked.Exchange(ref _forceKeyframePending, 1);
    }

    /// <summary>
    /// SW MFT 용 sysmem NV12 IMFMediaBuffer 생성 (NV12 source texture → staging CopyResource + Map).
    /// </summary>
    private IMFMediaBuffer CreateSystemMemoryNv12Buffer(ID3D11Texture2D source)
    {
        // Creates the staging texture on first use.
        EnsureStagingTexture();
        ID3D11Texture2D staging = _stagingTexture!;
        ID3D11DeviceContext context = _device.ImmediateContext;

        // GPU copy into the staging texture; both must match in size and format, and the staging
        // texture is sized from the layer.
        context.CopyResource(staging, source);

        int width = _layer.TargetWidth;
        int height = _layer.TargetHeight;

        // NV12 2D buffer at the layer size, whose pitch may differ from the staging row pitch,
        // hence the row-by-row copy.
        IMFMediaBuffer buffer = MFCreate2DMediaBuffer(width, height, FourCcNv12, false);

        try
        {
            using (IMF2DBuffer buffer2d = buffer.QueryInterface<IMF2DBuffer>())
            {
                nint destPtr;
                int destPitch;
                // Lock2D returns the first scan line and the destination pitch in bytes.
                buffer2d.Lock2D(out destPtr, out destPitch);

                try
                {
                    // Map with Read waits until the preceding GPU copy has finished, then exposes
                    // the staging memory.
                    Result hr = context.Map(staging, subresource: 0, MapMode.Read, MapFlags.None, out MappedSubresource mapped);
                    hr.CheckError();

                    try
                    {
                        int srcPitch = (int)mapped.RowPitch;
                        nint srcY = mapped.DataPointer;
                        nint dstY = destPtr;
                        // Y plane: height rows of width bytes.
                        CopyPlane(srcY, srcPitch, dstY, destPitch, width, height);

                        // UV plane starts after height rows on each side and has height/2 rows of
                        // width interleaved bytes. E.g. 1280x720 copies 720 Y rows, then 360 UV
                        // rows starting at 720 × pitch.
                        nint srcUV = IntPtr.Add(mapped.DataPointer, srcPitch * height);
                        nint dstUV = IntPtr.Add(destPtr, destPitch * height);
                        CopyPlane(srcUV, srcPitch, dstUV, destPitch, width, height / 2);
                    }
                    finally
                    {
                        // Unmaps before Unlock2D, in reverse order of acquisition.
                        context.Unmap(staging, subresource: 0);
                    }
                }
                finally
                {
                    buffer2d.Unlock2D();
                }

                // NV12 linear layout: Y plane + interleaved UV plane (UV 행 height/2 까지).
                // CurrentLength 를 명시해 MFT 가 빈 buffer 로 취급하지 않도록 한다.
                buffer.CurrentLength = buffer.MaxLength;
                return buffer;
            }
        }
        catch
        {
            // Disposes the media buffer on any failure; the staging texture stays cached for the
            // next frame.
            buffer.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Copies row by row so source and destination keep their own pitches; only widthBytes per row
    /// are copied and row padding is left alone.
    /// </summary>
    private static unsafe void CopyPlane(nint src, int srcPitch, nint dst, int dstPitch, int widthBytes, int rows)
    {
        byte* pSrc = (byte*)src;
        byte* pDst = (byte*)dst;

        for (int y = 0; y < rows; y++)
        {
            // The destination capacity passed here is dstPitch, so Buffer.MemoryCopy throws if
            // widthBytes exceeds it.
            Buffer.MemoryCopy(pSrc + y * srcPitch, pDst + y * dstPitch, dstPitch, widthBytes);
        }
    }

    /// <summary>
    /// NV12 staging texture 재사용 — layer 별 frame size 가 고정이므로 한 번만 생성 후 사용.
    /// </summary>
    private void EnsureStagingTexture()
    {
        if (_stagingTexture is not null) return;

        // Staging usage with CPU read access and no bind flags is what permits Map(Read) after
        // CopyResource.
        _stagingTexture = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)_layer.TargetWidth,
            Height = (uint)_layer.TargetHeight,
            Format = Format.NV12,
            ArraySize = 1,
            MipLevels = 1,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None,
        });
    }

    /// <summary>
    /// Tries candidates in enumeration order and returns the first that activates, recording its
    /// name for the start-up log; returns null if none activate.
    /// </summary>
    private IMFTransform? ActivateFirstUsable(IMFActivateCollection activates)
    {
        foreach (IMFActivate activate in activates)
        {
            string? friendlyName = null;
            try
            {
                friendlyName = activate.FriendlyName;
            }
            catch
            {
                // friendly name 조회는 어시스트 — 실패해도 activate 진행
            }

            if (string.IsNullOrEmpty(friendlyName))
            {
                try
                {
                    // When the property gives nothing, the friendly-name attribute is tried
                    // instead.
                    friendlyName = activate.GetString(TransformAttributeKeys.MftFriendlyNameAttribute);
                }
                catch
                {
                    // 이름 없이 activate 진행
                }
            }

            // activate 실패(E_FAIL/E_INVALIDARG 등) 시 다음 후보로 fallthrough.
            IMFTransform transform;
            try
            {
                // An activation failure moves on to the next candidate instead of aborting the
                // start.
                transform = activate.ActivateObject<IMFTransform>();
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "encoder MFT activate 실패 — 다음 후보 시도 candidate={Name}", friendlyName ?? "(unnamed)");
                continue;
            }

            _selectedEncoderName = friendlyName;
            return transform;
        }

        return null;
    }

    /// <summary>
    /// async HW MFT 감지 — <c>MF_TRANSFORM_ASYNC</c> attribute 조회.
    /// 조회 실패 시 sync MFT로 폴백.
    /// </summary>
    private static bool IsAsyncMft(IMFTransform transform)
    {
        try
        {
            using IMFAttributes attrs = transform.Attributes;
            // Non-zero MF_TRANSFORM_ASYNC means asynchronous; a missing attribute throws and is
            // read as synchronous.
            return attrs.GetUInt32(TransformAttributeKeys.TransformAsync) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// D3D11 device 부착 — <c>MFCreateDXGIDeviceManager</c> + ResetDevice +
    /// MFT_MESSAGE_SET_D3D_MANAGER 메시지.
    /// </summary>
    private void AttachDxgiDeviceManager(IMFTransform transform)
    {
        IMFDXGIDeviceManager deviceManager = MFCreateDXGIDeviceManager();
        // deviceManager is set to null after being moved into _deviceManager, so the finally block
        // disposes the manager only when ResetDevice or the message failed.
        try
        {
            // ResetDevice binds the encoder's D3D11 device to the manager; the transform then
            // receives the manager's native pointer.
            deviceManager.ResetDevice(_device).CheckError();
            transform.ProcessMessage(TMessageType.SetD3DManager, (nuint)deviceManager.NativePointer);
            // 매니저는 transform 과 동일 라이프사이클 유지 (`ReleaseTransform` 의 `_deviceManager?.Dispose()`).
            _deviceManager = deviceManager;
            deviceManager = null;
        }
        finally
        {
            deviceManager?.Dispose();
        }
    }

    /// <summary>
    /// Builds the H.264 output type from the layer spec, applies it, and then sets up CodecAPI; it
    /// runs before ConfigureInputType.
    /// </summary>
    private void ConfigureOutputType(IMFTransform transform)
    {
        IMFMediaType outputType = MFCreateMediaType();
        outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        outputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
        outputType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)_layer.MaxBitrateBps);
        outputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
        outputType.Set(MediaTypeAttributeKeys.Mpeg2Profile, EAVEncH264VProfileBase);

        MFSetAttributeSize(outputType, MediaTypeAttributeKeys.FrameSize, (uint)_layer.TargetWidth, (uint)_layer.TargetHeight).CheckError();
        // Frame rate as the ratio Fps/1, e.g. 30 fps becomes 30/1; ConfigureInputType uses the
        // same ratio.
        MFSetAttributeRatio(outputType, MediaTypeAttributeKeys.FrameRate, (uint)_layer.Fps, 1).CheckError();

        // GOP 설정 — keyframeInterval 적용.
        outputType.Set(s_maxKeyFrameSpacing, (uint)Math.Max(1, _layer.KeyframeIntervalFrames));

        MFSetAttributeRatio(outputType, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1).CheckError();

        // output media type 을 먼저, input media type 을 나중에 SetOutputType / SetInputType.
        transform.SetOutputType(0, outputType, 0);

        // Mirrors the keyframe spacing set above, e.g. KeyframeIntervalFrames 0 becomes 1;
        // AcquireCodecApi reads it, so it is set before that call.
        _gopSize = Math.Max(1, _layer.KeyframeIntervalFrames);
        // CodecAPI is acquired after SetOutputType, and the GOP and low-latency settings are
        // applied through that handle.
        AcquireCodecApi(transform);
        TryConfigureCodecGop();
        ConfigureLowLatencyMode();
    }

    /// <summary>
    /// Describes NV12 input with the output's size, rate and aspect; it is set after the output
    /// type.
    /// </summary>
    private void ConfigureInputType(IMFTransform transform)
    {
        IMFMediaType inputType = MFCreateMediaType();
        inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        // NV12 입력 (capture pipeline 의 GPU VP 출력).
        inputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
        inputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
        MFSetAttributeSize(inputType, MediaTypeAttributeKeys.FrameSize, (uint)_layer.TargetWidth, (uint)_layer.TargetHeight).CheckError();
        // OutputType 과 동일 인자 사용 (fps/1).
        MFSetAttributeRatio(inputType, MediaTypeAttributeKeys.FrameRate, (uint)_layer.Fps, 1).CheckError();
        MFSetAttributeRatio(inputType, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1).CheckError();
        transform.SetInputType(0, inputType, 0);
    }

    /// <summary>
    /// ICodecAPI 핸들 획득 — CodecAPI 를 지원하지 않는 MFT 에서는 null.
    /// 실패 시 CodecAPI 없이 운용 계속.
    /// </summary>
    private void AcquireCodecApi(IMFTransform transform)
    {
        // Receives _gopSize, so it must run after ConfigureOutputType has assigned it; a null
        // result disables every CodecAPI step.
        _codecApi = MediaFoundationCodecApiHandle.TryCreate(transform, _logger, _layer.Rid, _gopSize);
    }

    /// <summary>
    /// I-frame 발행 — force 요청 즉시, 마지막 keyframe 이후 최대 간격 초과 시, 또는 GOP 크기 cadence 도달 시.
    /// EncodeAsync 가 ProcessInput 직전에 매번 검사한다.
    /// </summary>
    private void TryForceKeyFrameIfDue(TimeSpan timestamp)
    {
        if (_transform is null) return;

        // Exchange reads and clears the request in one step, so a concurrent request is either
        // consumed now or kept for the next frame.
        bool pending = Interlocked.Exchange(ref _forceKeyframePending, 0) == 1;
        // Skipped until a first keyframe has been output. E.g. with an interval of 2 s and the
        // last keyframe at 10 s, any frame stamped 12 s or later is due.
        bool timeDue = _lastKeyframeTimestamp != TimeSpan.MinValue
                       && (timestamp - _lastKeyframeTimestamp) >= SimulcastLayerSpec.MaxKeyframeInterval;
        // Due when the submitted count is a positive multiple of the GOP size, e.g. GOP 60 fires
        // at counts 60, 120, …; GOP 1 fires on every frame after the first.
        bool countDue = _inputFrameCount > 0 && (_inputFrameCount % _gopSize) == 0;

        if (!pending && !timeDue && !countDue)
            return;

        // Without CodecAPI nothing further happens, and the cleared request has no effect.
        if (_codecApi is not null)
        {
            try
            {
                if (_codecApi.TryForceNextKeyFrame())
                {
                    if (!_loggedCodecApiKeyframe)
                    {
                        _loggedCodecApiKeyframe = true;
                        _logger.Information("CodecAPI force keyframe 요청 성공 — GOP={Gop} layer={Rid}", _gopSize, _layer.Rid);
                    }
                    // A success returns here; failure and exception below are each logged once per
                    // instance.
                    return;
                }

                if (!_loggedCodecApiFailure)
                {
                    _loggedCodecApiFailure = true;
                    _logger.Warning("CodecAPI force keyframe 요청 실패 layer={Rid}", _layer.Rid);
                }
            }
            catch (Exception ex)
            {
                if (!_loggedCodecApiFailure)
                {
                    _loggedCodecApiFailure = true;
                    _logger.Warning(ex, "CodecAPI force keyframe 요청 예외 layer={Rid}", _layer.Rid);
                }
            }
        }
    }

    private void TryConfigureCodecGop()
    {
        if (_codecApi is null)
            return;

        try
        {
            // The result is only logged; the output type's keyframe spacing and
            // TryForceKeyFrameIfDue apply either way.
            bool gopResult = _codecApi.TrySetGopSize((uint)_gopSize);
            if (!_loggedGopConfiguration)
            {
                _loggedGopConfiguration = true;
                _logger.Information("CodecAPI GOP 설정 결과 layer={Rid} gop={Gop} gopConfigured={GopConfigured}", _layer.Rid, _gopSize, gopResult);
            }
        }
        catch (Exception ex)
        {
            if (!_loggedGopConfiguration)
            {
                _loggedGopConfiguration = true;
                _logger.Warning(ex, "CodecAPI GOP 설정 예외 layer={Rid}", _layer.Rid);
            }
        }
    }

    /// <summary>
    /// CodecAPI 저지연 튜닝 — 지원하지 않는 property 는 MFT 가 거부하므로 결과는 무시하고 시도만 한다.
    /// </summary>
    private void ConfigureLowLatencyMode()
    {
        if (_codecApi is null)
            return;

        // AVLowLatencyMode — 지연 최소.
        Guid avLowLatencyMode = new("9C27891A-ED7A-40e1-88E8-B22727A024EE");
        // Only this result is logged; the results of the remaining properties are discarded.
        if (_codecApi.TrySetBoolProperty(avLowLatencyMode, true))
        {
            _logger.Information("AVLowLatencyMode=true 세팅 완료 layer={Rid}", _layer.Rid);
        }

        // VEncLookahead=0 (지연 0)
        Guid vEncLookahead = new("8D390AAC-DC5C-4200-B57F-814D04BBBA77");
        // Lookahead of 0 frames.
        _codecApi.TrySetUInt32Property(vEncLookahead, 0);

        // VBV buffer 설정
        Guid vEncVbvBuffer = new("143A0FF6-A131-43DA-B81E-98FBBD4C7893");
        _codecApi.TrySetBoolProperty(vEncVbvBuffer, true);
        Guid vEncVbvBufferSize = new("98332DF8-03CD-476B-89FA-3F9E442DEC9F");
        // Enables the VBV buffer and writes a size of 0.
        _codecApi.TrySetUInt32Property(vEncVbvBufferSize, 0);

        // B-frame 비활성
        Guid avEncMpvDefaultBPictureCount = new("1C0608E9-370C-4710-8A58-CB6181C42423");
        // Zero B-pictures between reference frames.
        _codecApi.TrySetUInt32Property(avEncMpvDefaultBPictureCount, 0);
    }

    /// <summary>
    /// Tears down in order: stop the async loop, drain the queue, drop the generator and callback,
    /// then CodecAPI, transform, device manager, staging texture, counters and Media Foundation;
    /// each release is guarded so one failure does not skip the rest.
    /// </summary>
    private void ReleaseTransform()
    {
        // async event loop 정리 — EndGetEvent는 callback 안에서만 가능, MFT Shutdown 전에 정상 종료
        _asyncShutdown = true;

        try
        {
            // queue에 남아있는 sample 정리 (진행 중 input을 강제 종료)
            _asyncInputQueue?.CompleteAdding();
            // After CompleteAdding, the remaining frames are drained and their samples and buffers
            // disposed.
            if (_asyncInputQueue is not null)
            {
                while (_asyncInputQueue.TryTake(out var frame, millisecondsTimeout: 0))
                {
                    frame.Sample.Dispose();
                    frame.Buffer.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "async path: input queue cleanup 예외 layer={Rid}", _layer.Rid);
        }

        if (_eventGenerator is not null)
        {
            // Drops the runtime wrapper's reference, so later callbacks see a null generator and
            // return.
            try { Marshal.ReleaseComObject(_eventGenerator); }
            catch (Exception ex) { _logger.Debug(ex, "async path: event generator release 예외 layer={Rid}", _layer.Rid); }
            _eventGenerator = null;
        }
        _asyncCallback = null;
        // Done under the transform lock so FeedPendingAsyncInput cannot see a disposed queue in
        // the middle of its loop.
        lock (_asyncTransformLock)
        {
            _asyncInputQueue?.Dispose();
            _asyncInputQueue = null;
            _pendingNeedInput = 0;
        }
        _isAsyncMft = false;

        if (_codecApi is not null)
        {
            try { _codecApi.Dispose(); }
            catch (Exception ex) { _logger.Warning(ex, "ICodecAPI Release 중 예외 layer={Rid}", _layer.Rid); }
            _codecApi = null;
        }

        if (_transform is not null)
        {
            // Disposed under the lock, so any ProcessInput or ProcessOutput in flight on the
            // callback thread finishes first.
            lock (_asyncTransformLock)
            {
                try { _transform.Dispose(); }
                catch (Exception ex) { _logger.Warning(ex, "H.264 encoder dispose 중 예외 layer={Rid}", _layer.Rid); }
                _transform = null;
            }
            _selectedEncoderName = null;
        }

        // The device manager is released after the transform that was given it.
        if (_deviceManager is not null)
        {
            try { _deviceManager.Dispose(); }
            catch (Exception ex) { _logger.Warning(ex, "DXGI device manager dispose 중 예외 layer={Rid}", _layer.Rid); }
            _deviceManager = null;
        }

        if (_stagingTexture is not null)
        {
            try { _stagingTexture.Dispose(); }
            catch (Exception ex) { _logger.Warning(ex, "staging texture dispose 중 예외 layer={Rid}", _layer.Rid); }
            _stagingTexture = null;
        }

        // Resets cadence state so that a restart counts frames and keyframe time from zero.
        _inputFrameCount = 0;
        _lastKeyframeTimestamp = TimeSpan.MinValue;

        if (_mfStarted)
        {
            // Balances the MFStartup in StartAsync.
            try { MFShutdown(); }
            catch (Exception ex) { _logger.Warning(ex, "MFShutdown 실패 layer={Rid}", _layer.Rid); }
            _mfStarted = false;
        }
    }

    /// <summary>
    /// Counts output frames, logs the rate once a window reaches 15 s, then invokes subscribers.
    /// </summary>
    private void RaiseFrameEncoded(EncodedVideoFrame frame)
    {
        long now = Stopwatch.GetTimestamp();
        long windowStart = Interlocked.Read(ref _diagOutputWindowStartTicks);
        if (windowStart == 0)
        {
            // Starts the window only if no other thread has; this call uses its own timestamp
            // either way.
            Interlocked.CompareExchange(ref _diagOutputWindowStartTicks, now, 0);
            windowStart = now;
        }
        long cnt = Interlocked.Increment(ref _diagOutputCount);
        double elapsedSec = (double)(now - windowStart) / Stopwatch.Frequency;
        // Only the thread that moves the window start from the value it read logs and resets the
        // count; e.g. 450 frames over 15.0 s logs 30.00 fps.
        if (elapsedSec >= 15.0 && Interlocked.CompareExchange(ref _diagOutputWindowStartTicks, now, windowStart) == windowStart)
        {
            Interlocked.Exchange(ref _diagOutputCount, 0);
            // mode 표시 — async HW MFT는 별도 분리
            string modeLabel = _isAsyncMft ? "async-hw" : (_preferHardware ? "hw" : "sw");
            _logger.Information(
                "[diag] H264Encoder output layer={Rid} mode={Mode} rate={Fps:F2} fps (count={Cnt} / window={Sec:F1}s)",
                _layer.Rid, modeLabel, cnt / elapsedSec, cnt, elapsedSec);
        }
        // Subscribers run on the producing thread; on the synchronous path their exceptions reach
        // the EncodeAsync caller.
        FrameEncoded?.Invoke(this, frame);
    }
}
