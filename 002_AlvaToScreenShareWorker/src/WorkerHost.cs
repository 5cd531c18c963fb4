/*
 * Runs one screen-share session at a time. StartAsync builds a pipeline that captures the screen,
 * plus an optional camera and WASAPI audio, encodes the frames, pushes them into mediasoup
 * publishers and produces them over send transports negotiated through signaling RPCs.
 * Event-handler closures route captured frames to the encoders and encoded frames to the
 * publishers, and an optional stats publisher receives periodic samples. A one-slot gate
 * serializes start, stop and dispose, while SetTracksAsync reads the current session once without
 * it. A successful build hands its resources to PipelineResources for ordered teardown, and a
 * failed build unwinds what it made and rethrows.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using AlvaTo.ScreenShare.Worker.Audio;
using AlvaTo.ScreenShare.Worker.Audio.Wasapi;
using AlvaTo.ScreenShare.Worker.Commands;
using AlvaTo.ScreenShare.Worker.Capture.Camera;
using AlvaTo.ScreenShare.Worker.Capture.Wgc;
using AlvaTo.ScreenShare.Worker.Encoding;
using AlvaTo.ScreenShare.Worker.Ipc;
using AlvaTo.ScreenShare.Worker.Snapshot;
using AlvaTo.ScreenShare.Worker.WebRtc;
using AlvaTo.SignalRuntime.Sensors.Tier2;
using AlvaTo.WebRTC;
using Serilog;

namespace AlvaTo.ScreenShare.Worker;

/// <summary>
/// Worker 시나리오 진입점. WGC capture → encoder → mediasoup Producer까지 자원 묶고,
/// dispose 시 역순 cleanup.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public sealed class WorkerHost : AlvaTo.ScreenShare.Worker.Commands.IWorkerHost, IAsyncDisposable
{
    /// <summary>
    /// Signaling channel shared by every session built here: the session, the snapshot publisher
    /// and the mediasoup client created per start all use it.
    /// </summary>
    private readonly AlvaTo.ScreenShare.Worker.Ipc.ISignalingTransport _signaling;
    /// <summary>
    /// Optional. When null, the stats collector is still created for frame counting but is never
    /// started, and no sender-stats samplers exist.
    /// </summary>
    private readonly IWorkerStatsPublisher? _statsPublisher;
    private readonly Serilog.ILogger _log;
    /// <summary>
    /// One-slot gate that serializes StartAsync, StopAsync and DisposeAsync, so a stop or dispose
    /// waits for a build in progress instead of racing it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Current session, or null when idle. It is written only under _gate, and read without the
    /// gate by SetTracksAsync and MicrophoneProducerId.
    /// </summary>
    private WorkerMediaSession? _session;

    /// <summary>
    /// Pipeline factory called by StartAsync. The public constructor points it at
    /// BuildPipelineAsync, and the internal constructor replaces it with an injected builder.
    /// </summary>
    private readonly Func<
        AlvaTo.ScreenShare.Worker.Commands.WorkerStartArgs,
        CancellationToken,
        Task<WorkerMediaSession>> _buildPipeline;

    /// <summary>
    /// 1 while a session is live and 0 otherwise. It is an int so Volatile reads and writes can
    /// publish it across threads.
    /// </summary>
    private int _running;
    /// <summary>
    /// Set once, inside the gate, by DisposeAsync. StartAsync checks it before and after waiting,
    /// so a start that was queued behind a dispose fails.
    /// </summary>
    private bool _disposed;

    /// <summary>실행 중 여부 (thread-safe).</summary>
    public bool IsRunning => Volatile.Read(ref _running) == 1;

    /// <summary>마이크 Producer id (미시작 시 null).</summary>
    public string? MicrophoneProducerId => _session?.MicrophoneProducerId;

    /// <summary>
    /// Signaling and logger are required and throw on null; the stats publisher may be omitted. The
    /// logger is scoped to WorkerHost so every entry carries that source context.
    /// </summary>
    public WorkerHost(
        AlvaTo.ScreenShare.Worker.Ipc.ISignalingTransport signaling,
        Serilog.ILogger logger,
        IWorkerStatsPublisher? statsPublisher = null)
    {
        ArgumentNullException.ThrowIfNull(signaling);
        ArgumentNullException.ThrowIfNull(logger);
        _signaling = signaling;
        _statsPublisher = statsPublisher;
        _log = logger.ForContext<WorkerHost>();
        _buildPipeline = BuildPipelineAsync;
    }

    /// <summary>테스트 전용 — 가짜 빌더 주입.</summary>
    internal WorkerHost(
        AlvaTo.ScreenShare.Worker.Ipc.ISignalingTransport signaling,
        Serilog.ILogger logger,
        Func<
            AlvaTo.ScreenShare.Worker.Commands.WorkerStartArgs,
            CancellationToken,
            Task<WorkerMediaSession>> buildPipeline)
        : this(signaling, logger, statsPublisher: null)
    {
        // Runs after the chained constructor, so the injected builder overrides
        // BuildPipelineAsync. The stats publisher is null here; it is read only inside
        // BuildPipelineAsync, which this builder bypasses.
        _buildPipeline = buildPipeline;
    }

    /// <summary>
    /// 자원 묶인 캡처 파이프라인 구성. 실패 시 그동안 만든 자원을 역순 정리.
    /// </summary>
    private async Task<WorkerMediaSession> BuildPipelineAsync(
        AlvaTo.ScreenShare.Worker.Commands.WorkerStartArgs args,
        CancellationToken ct)
    {
        // One D3D11 device is shared by screen capture, camera capture, both encoders and the
        // snapshot publisher. It is disposed last, both on rollback and in PipelineResources.
        var device = new D3D11DeviceHolder();

        // Rollback 지원용 지역 변수 — 모두 null 초기화 후 단계별로 채움.
        WgcCaptureSource? localCapture = null;
        CameraFrameTextureSource? localCameraCapture = null;
        EncoderPipeline? localPipeline = null;
        EncoderPipeline? localCameraPipeline = null;
        MediasoupPublisher? localPublisher = null;
        WebRtcSendTransport? localSendTransport = null;
        MediasoupPublisher? localCameraPublisher = null;
        WebRtcSendTransport? localCameraSendTransport = null;
        WebRtcProducer? localVideoProducer = null;
        WebRtcProducer? localCameraVideoProducer = null;
        WebRtcProducer? localAudioProducer = null;
        WasapiCapturer? localAudioCapturer = null;
        StatsCollector? localStats = null;
        // Each handler delegate is kept in a local so teardown can unsubscribe exactly the
        // instance that was attached.
        EventHandler<AlvaTo.ScreenShare.Worker.Commands.StatsSnapshot>? localStatsHandler = null;
        SenderStatsSampler? screenStatsSampler = null;
        SenderStatsSampler? cameraStatsSampler = null;
        Timer? localAudioSilenceTimer = null;
        MediasoupSignalingClient? client = null;
        Base64SnapshotPublisher? localSnapshot = null;
        EventHandler<Capture.CapturedFrame>? localCaptureRouter = null;
        EventHandler<Capture.CapturedFrame>? localCameraCaptureRouter = null;
        // True for any AudioMode except None. It drives audio mixing in the screen publisher, the
        // WASAPI capturer, the silence timer and the audio producer.
        bool localAudioMixed = false;
        EventHandler<AlvaTo.ScreenShare.Worker.Encoding.EncodedVideoFrame>? localVideoRouter = null;
        EventHandler<AlvaTo.ScreenShare.Worker.Encoding.EncodedVideoFrame>? localCameraRouter = null;
        EventHandler<PcmFrame>? localAudioRouter = null;
        // Stays null until every step has succeeded, so the session's dispose and pin callbacks do
        // nothing during a failed build. This keeps the session dispose in the rollback path from
        // disposing resources a second time.
        PipelineResources? localResources = null;

        // The session is created first so transports and producers can be tracked on it as the
        // RPCs return. Its callbacks read localResources lazily, when they are invoked.
        var session = new WorkerMediaSession(
            _signaling,
            args.RoomId,
            () => localResources?.DisposeAsync() ?? ValueTask.CompletedTask,
            pinned =>
            {
                // Pinning pauses or resumes only the screen encoder, through
                // PipelineResources.SetActive; the camera pipeline is not touched.
                localResources?.SetActive(pinned);
                // Snapshot selection follows the pin only in pause-until-pinned mode; otherwise
                // SetSelected is not called from here.
                if (args.PauseScreenUntilPinned)
                {
                    localSnapshot?.SetSelected(pinned);
                }
            });

        // Creates a server-side send transport over signaling, records its id on the session, and
        // wraps it in a native send transport built from the publisher's device. The variable
        // client is assigned before the first call, which is why the null-forgiving operator is
        // used here.
        async Task<WebRtcSendTransport> CreateSendTransportAsync(MediasoupPublisher targetPublisher, string label)
        {
            var transport = await client!.CreateWebRtcTransportAsync(args.RoomId, "send", ct).ConfigureAwait(false);
            session.TrackTransport(transport.TransportId);
            _log.Information("transport 생성 label={Label} id={Tid}", label, transport.TransportId);

            // The ICE and DTLS parameters are passed on as their raw JSON text.
            var created = WebRtcSendTransport.Create(
                targetPublisher.Device,
                transport.TransportId,
                transport.IceParameters.GetRawText(),
                transport.IceCandidates.GetRawText(),
                transport.DtlsParameters.GetRawText());

            // Connect requests are answered off the callback thread. The RPC runs on the thread
            // pool, and the token is completed with true on success or false on any exception, so
            // the native side gets an answer either way.
            created.OnConnectRequested += (token, dtlsParamsJson) =>
            {
                _log.Information("SendTransport OnConnect label={Label} dtlsLen={DtlsLen}", label, dtlsParamsJson.Length);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Deserializing to object yields a JsonElement, and a JSON null becomes an
                        // empty anonymous object so the RPC still receives a value.
                        // CancellationToken.None keeps the RPC independent of the start token.
                        object dtlsParameters = JsonSerializer.Deserialize<object>(dtlsParamsJson) ?? new { };
                        await client!.ConnectTransportAsync(args.RoomId, transport.TransportId, dtlsParameters, CancellationToken.None)
                            .ConfigureAwait(false);
                        WebRtcSendTransport.ConnectComplete(token, true);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "connect-transport RPC 실패 label={Label}", label);
                        WebRtcSendTransport.ConnectComplete(token, false);
                    }
                });
            };

            created.OnProduceRequested += (token, kind, rtpParamsJson, appDataJson) =>
            {
                _log.Information(
                    "SendTransport OnProduce label={Label} kind={Kind} rtpLen={RtpLen} appLen={AppLen}",
                    label,
                    kind,
                    rtpParamsJson.Length,
                    appDataJson.Length);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        object rtpParameters = JsonSerializer.Deserialize<object>(rtpParamsJson) ?? new { };
                        object appData = JsonSerializer.Deserialize<object>(appDataJson) ?? new { };
                        // The server-assigned producer id is handed back through ProduceComplete;
                        // on failure, null is passed instead.
                        string producerId = await client!.ProduceAsync(
                                args.RoomId,
                                transport.TransportId,
                                kind,
                                rtpParameters,
                                appData,
                                CancellationToken.None)
                            .ConfigureAwait(false);
                        // The producer is flagged as the microphone producer only when its kind is
                        // audio, AudioMode is Microphone and AudioSource is "mic". An audio
                        // producer with any other source is still tracked, but it is not flagged.
                        session.TrackProducer(
                            producerId,
                            kind == "audio"
                                && args.AudioMode == Audio.AudioMode.Microphone
                                && args.AudioSource == "mic");
                        WebRtcSendTransport.ProduceComplete(token, producerId);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "produce RPC 실패 label={Label}", label);
                        WebRtcSendTransport.ProduceComplete(token, null);
                    }
                });
            };

            created.OnConnectionStateChanged += s =>
            {
                _log.Information("SendTransport state label={Label} state={State}", label, s);
            };

            return created;
        }

        try
        {
            // 1) D3D11 device + capture source 생성.
            localCapture = new WgcCaptureSource(device, _log);
            // Initialization comes first because the monitor size it reports feeds layer
            // selection, encoder setup and the Configure call.
            await localCapture.InitializeAsync(ct).ConfigureAwait(false);

            // 핀 아닐 때 캡처+인코딩 정지 가능 여부 (env ALVATO_SCREENSHARE_PAUSABLE_PIN=0 이면 비활성).
            bool pausable =
                args.PauseScreenUntilPinned
                && !string.Equals(
                    Environment.GetEnvironmentVariable("ALVATO_SCREENSHARE_PAUSABLE_PIN"), "0",
                    StringComparison.Ordinal);
            // Pausable mode needs PauseScreenUntilPinned and the environment variable not being
            // exactly "0" (ordinal match), so an unset variable keeps it on. MaxHeight falls back
            // to 1080 and is used only for the default layers.
            int screenMaxHeight = args.MaxHeight ?? 1080;
            // There are three layer choices. Pausable mode takes only the last layer of the
            // Priority profile. Otherwise, with no QualityProfile, the default layers capped by
            // screenMaxHeight are used, and with a QualityProfile, that profile's layers.
            var publishLayers = pausable
                ? new[] { SimulcastLayerSpec.ForQualityProfile(localCapture.MonitorWidth, localCapture.MonitorHeight, AlvaTo.Common.Media.StreamQualityProfile.Priority)[^1] }
                : args.QualityProfile is null
                    ? SimulcastLayerSpec.DefaultLayers(localCapture.MonitorWidth, localCapture.MonitorHeight, screenMaxHeight)
                    : SimulcastLayerSpec.ForQualityProfile(localCapture.MonitorWidth, localCapture.MonitorHeight, args.QualityProfile);
            // The last layer is the one actually published. The factory is given only this layer,
            // and the video router drops frames of every other rid; in pausable mode it is the
            // only layer.
            var publishLayer = publishLayers[^1];
            localAudioMixed = args.AudioMode is not Audio.AudioMode.None;

            // The screen publisher also carries the mixed audio track when localAudioMixed is
            // true.
            var screenPublisher = new MediasoupPublisher(publishLayers, localAudioMixed);
            localPublisher = screenPublisher;
            screenPublisher.Factory.SetSimulcastLayers(new[]
            {
                (publishLayer.Rid, publishLayer.TargetWidth, publishLayer.TargetHeight),
            });

            // The encoder receives all publishLayers, and dynamic layer configuration is turned
            // off in pausable mode.
            localPipeline = new EncoderPipeline(device.Device, publishLayers, _log, args.ForceSoftwareEncoder, allowDynamicLayerConfiguration: !pausable);
            // Encoder-control requests from the factory go straight to the encoder. When the
            // factory reports no registration, only a warning naming the periodic-keyframe
            // fallback is logged.
            screenPublisher.Factory.EncoderControlRequested += localPipeline.HandleEncoderControl;
            if (!screenPublisher.Factory.IsEncoderControlRegistered)
            {
                _log.Warning(
                    "sender.encoder-control source={Source} registered={Registered} fallback=periodic-keyframe",
                    "screen", false);
            }

            // Configure runs before StartAsync so the encoder has the source size when it starts.
            localPipeline.Configure(localCapture.MonitorWidth, localCapture.MonitorHeight);
            _log.Information("EncoderPipeline start 요청 forceSw={ForceSw}", args.ForceSoftwareEncoder);
            await localPipeline.StartAsync(ct).ConfigureAwait(false);
            _log.Information("EncoderPipeline start 완료");

            // 4.5) Camera capture/encode — 별도 video Producer로 추가된다.
            SimulcastLayerSpec? localCameraLayer = null;
            if (args.EnableCamera)
            {
                // Camera frames come from a Media Foundation producer and become textures on the
                // shared device. The camera gets its own single-layer publisher without audio, its
                // own encoder with dynamic layer configuration allowed, and later its own send
                // transport.
                var producer = new MediaFoundationFrameProducer(_log, preferHardware: true);
                localCameraCapture = new CameraFrameTextureSource(
                    producer,
                    device,
                    _log);
                await localCameraCapture.StartAsync(ct).ConfigureAwait(false);
                // The camera layer is derived from the camera's actual size and the requested
                // profile, which may be null here.
                localCameraLayer = SimulcastLayerSpec.CameraLayer(
                    localCameraCapture.Width,
                    localCameraCapture.Height,
                    args.QualityProfile);
                localCameraPublisher = new MediasoupPublisher(new[] { localCameraLayer }, false);
                localCameraPublisher.Factory.SetSimulcastLayers(new[]
                {
                    (localCameraLayer.Rid, localCameraLayer.TargetWidth, localCameraLayer.TargetHeight),
                });
                localCameraPipeline = new EncoderPipeline(
                    device.Device,
                    new[] { localCameraLayer },
                    _log,
                    args.ForceSoftwareEncoder,
                    allowDynamicLayerConfiguration: true);
                localCameraPublisher.Factory.EncoderControlRequested += localCameraPipeline.HandleEncoderControl;
                if (!localCameraPublisher.Factory.IsEncoderControlRegistered)
                {
                    _log.Warning(
                        "sender.encoder-control source={Source} registered={Registered} fallback=periodic-keyframe",
                        "camera", false);
                }
                localCameraPipeline.Configure(localCameraCapture.Width, localCameraCapture.Height);
                _log.Information("Camera EncoderPipeline start 요청 forceSw={ForceSw}", args.ForceSoftwareEncoder);
                await localCameraPipeline.StartAsync(ct).ConfigureAwait(false);
                _log.Information("Camera EncoderPipeline start 완료");
            }

            // 5) Stats collector + encoder event → Producer.
            var stats = new StatsCollector();
            localStats = stats;
            // Published frame counter keyed by rid, updated atomically through AddOrUpdate.
            var frameCounts = new ConcurrentDictionary<string, int>();

            localVideoRouter = (s, frame) =>
            {
                // 게시 layer에 매칭되는 frame만 처리.
                if (!string.Equals(frame.Rid, publishLayer.Rid, StringComparison.Ordinal))
                {
                    return;
                }

                // Pushes the frame to the publisher, then records one frame and its NAL byte count
                // in the stats window for that rid.
                screenPublisher.PushVideoNalu(frame);
                stats.AddFrame(frame.Rid);
                stats.AddBytes(frame.Rid, frame.NalUnits.Length);

                int publishedFrameCount = frameCounts.AddOrUpdate(
                    frame.Rid,
                    addValue: 1,
                    updateValueFactory: (_, currentCount) => currentCount + 1);
                // Logging is throttled to the first three frames, every thirtieth frame and every
                // keyframe. For counts 1 to 60 that logs frames 1, 2, 3, 30 and 60, plus any
                // keyframes.
                if (publishedFrameCount <= 3
                    || publishedFrameCount % 30 == 0
                    || frame.IsKeyFrame)
                {
                    _log.Information(
                        "PushVideoNalu layer={Rid} count={Count} bytes={Bytes} key={Key} size={Width}x{Height}",
                        frame.Rid,
                        publishedFrameCount,
                        frame.NalUnits.Length,
                        frame.IsKeyFrame,
                        frame.Width,
                        frame.Height);
                }
            };
            // The router is subscribed before capture starts, so the first encoded frames reach
            // the publisher.
            localPipeline.LayerFrameEncoded += localVideoRouter;

            if (_statsPublisher is not null)
            {
                // Copied into a non-nullable local for use inside the handler closure.
                IWorkerStatsPublisher statsPublisher = _statsPublisher;
                // The samplers read the producer and transport through closures at sample time, so
                // they pick up the producers and transports assigned later in this method.
                screenStatsSampler = new SenderStatsSampler(
                    SenderMediaSource.Screen,
                    () => localVideoProducer?.GetStatsJson(),
                    () => localSendTransport?.GetStatsJson(),
                    _log);
                if (args.EnableCamera)
                {
                    cameraStatsSampler = new SenderStatsSampler(
                        SenderMediaSource.Camera,
                        () => localCameraVideoProducer?.GetStatsJson(),
                        () => localCameraSendTransport?.GetStatsJson(),
                        _log);
                }

                // Each collector sample triggers a sender-stats sample. If the screen sampler
                // reports an ICE route, a copy of the snapshot carrying that route is published;
                // otherwise the snapshot goes out unchanged.
                localStatsHandler = (_, snapshot) =>
                {
                    var screenStats = screenStatsSampler?.Sample();
                    var cameraStats = cameraStatsSampler?.Sample();
                    var iceRoute = screenStats?.IceRoute is { } route
                        ? ToIceRouteStats(route)
                        : null;
                    var snapshotToPublish = iceRoute is null
                        ? snapshot
                        : snapshot with { IceRoute = iceRoute };
                    _log.Information(
                        "worker.stats layer={Layer} totalBytes={Total} layers=[{Layers}] ice={IceRoute}",
                        snapshotToPublish.CurrentLayer ?? "(none)",
                        snapshotToPublish.TotalBytesSent,
                        string.Join(", ", snapshotToPublish.Layers.Select(l => $"{l.Rid}:{l.Frames}f/{l.WindowBytes}B")),
                        FormatIceRoute(snapshotToPublish.IceRoute));
                    // Publishing is fire-and-forget on the thread pool so the collector's event is
                    // not held up. Failures are logged at Debug and that sample is dropped.
                    _ = Task.Run(async () =>
                    {
                        try { await statsPublisher.PublishAsync(snapshotToPublish, CancellationToken.None).ConfigureAwait(false); }
                        catch (Exception ex) { _log.Debug(ex, "worker.stats publish 실패 — drop"); }
                    });
                };
                stats.SampleProduced += localStatsHandler;
                // The handler is attached before Start, so the first sample already has a
                // subscriber.
                stats.Start();
            }

            // 6.5) Base64 snapshot fallback.
            if (!string.IsNullOrEmpty(args.RoomId) && !string.IsNullOrEmpty(args.PeerId))
            {
                // Created only when both RoomId and PeerId are non-empty; otherwise the
                // null-conditional calls on localSnapshot are skipped.
                localSnapshot = new Base64SnapshotPublisher(
                    device.Device,
                    args.RoomId,
                    args.PeerId,
                    _signaling,
                    _log);
            }

            // 7) Capture 시작 (FrameArrived 구독)
            var snapshotForCapture = localSnapshot;
            // These locals hold fixed references, so the router does not depend on later writes to
            // the rollback variables.
            var pipelineForCapture = localPipeline;
            // Each captured frame goes first to the snapshot publisher and then synchronously into
            // the encoder; the handler blocks until the encoder call finishes. Cancellation during
            // teardown is swallowed and other exceptions are logged, so one failing frame does not
            // escape into the capture event.
            localCaptureRouter = (s, frame) =>
            {
                snapshotForCapture?.OnFrame(frame);
                try
                {
                    pipelineForCapture.OnCapturedFrameAsync(frame, CancellationToken.None)
                        .GetAwaiter().GetResult();
                }
                catch (OperationCanceledException) { /* teardown */ }
                catch (Exception ex)
                {
                    _log.Warning(ex, "WorkerHost: pipeline 전달 중 예외");
                }
            };
            // The handler is attached before StartAsync, so no captured frame is raised without a
            // subscriber.
            localCapture.FrameArrived += localCaptureRouter;
            await localCapture.StartAsync(ct).ConfigureAwait(false);

            // 8c) Camera capture/encoder event → 별도 Producer.
            localCameraRouter = null;
            // Both camera objects exist together only when EnableCamera was set and camera setup
            // succeeded.
            if (localCameraCapture is not null && localCameraPipeline is not null)
            {
                var cameraPipelineForCapture = localCameraPipeline;
                localCameraCaptureRouter = (s, frame) =>
                {
                    try
                    {
                        cameraPipelineForCapture.OnCapturedFrameAsync(frame, CancellationToken.None)
                            .GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) { /* teardown */ }
                    catch (Exception ex)
                    {
                        _log.Warning(ex, "WorkerHost: camera pipeline 전달 중 예외");
                    }
                };
                // The camera capture was started earlier, so frames it raised before this
                // subscription are not encoded.
                localCameraCapture.FrameArrived += localCameraCaptureRouter;

                // Unlike the screen router, the camera router logs every frame and does not feed
                // the stats collector.
                var cameraPublisherForRouter = localCameraPublisher!;
                localCameraRouter = (s, frame) =>
                {
                    // Only frames whose rid equals the single camera layer's rid are pushed.
                    if (!string.Equals(frame.Rid, localCameraLayer?.Rid, StringComparison.Ordinal))
                    {
                        return;
                    }
                    cameraPublisherForRouter.PushVideoNalu(frame);
                    _log.Information(
                        "PushCameraVideoNalu layer={Rid} bytes={Bytes} key={Key} size={Width}x{Height}",
                        frame.Rid,
                        frame.NalUnits.Length,
                        frame.IsKeyFrame,
                        frame.Width,
                        frame.Height);
                };
                localCameraPipeline.LayerFrameEncoded += localCameraRouter;
            }

            // 8b) WASAPI 캡처 (AudioMode.None은 skip).
            localAudioRouter = null;
            if (localAudioMixed)
            {
                // The capturer is told an endpoint is required exactly when pause-until-pinned is
                // set.
                localAudioCapturer = new Audio.Wasapi.WasapiCapturer(
                    _log,
                    requireEndpoint: args.PauseScreenUntilPinned);
                // audioFramesSeen changes to 1 on the first real PCM frame and is read by the
                // silence timer. realAudioFramesLogged lets the format log fire only once.
                int audioFramesSeen = 0;
                int realAudioFramesLogged = 0;
                localAudioRouter = (s, pcm) =>
                {
                    try
                    {
                        Volatile.Write(ref audioFramesSeen, 1);
                        // Exchange returns the previous value, so only the first frame that
                        // arrives logs the PCM format.
                        if (Interlocked.Exchange(ref realAudioFramesLogged, 1) == 0)
                        {
                            _log.Information(
                                "WorkerHost: audio PCM frame arrived source={AudioSource} sampleRate={SampleRate} channels={Channels} bits={Bits}",
                                args.AudioSource,
                                pcm.SampleRate,
                                pcm.Channels,
                                pcm.BitsPerSample);
                        }
                        // Each frame is converted to mono 48 kHz 16-bit samples before being
                        // pushed to the mixed screen publisher. A conversion or push failure is
                        // logged for that frame and does not stop capture.
                        short[] mono48k = AlvaTo.ScreenShare.Worker.Audio.Opus.PcmConverter.ConvertToMono48k(
                            pcm.Samples.Span,
                            pcm.BitsPerSample,
                            pcm.Channels,
                            pcm.SampleRate);
                        screenPublisher.PushAudioPcm(mono48k);
                    }
                    catch (Exception ex)
                    {
                        _log.Warning(ex, "WorkerHost: audio push 실패");
                    }
                };
                localAudioCapturer.FrameArrived += localAudioRouter;
                // The handler is attached before StartAsync so the first PCM frame sets
                // audioFramesSeen.
                await localAudioCapturer.StartAsync(args.AudioMode, ct).ConfigureAwait(false);

                // 캡처 frame이 아직 없으면 거의 무음 PCM을 주기적으로 주입.
                short[] audioFallbackFrame = new short[960];
                // 960 mono samples at 48 kHz span 20 ms, matching the timer period. Alternating +1
                // and -1 keeps the amplitude at its smallest nonzero value.
                for (int n = 0; n < audioFallbackFrame.Length; n++)
                {
                    audioFallbackFrame[n] = (short)((n % 2) == 0 ? 1 : -1);
                }
                // Fallback push counter. It is logged on the first push and then every 250th push,
                // which at 20 ms per push is every 5 seconds.
                int audioFallbackFramesPushed = 0;
                // Starts 1 second after creation and fires every 20 ms. It pushes the fallback
                // frame only while no real frame has been seen, and it keeps ticking afterwards
                // until it is disposed.
                localAudioSilenceTimer = new Timer(
                    _ =>
                    {
                        try
                        {
                            if (Volatile.Read(ref audioFramesSeen) == 0)
                            {
                                screenPublisher.PushAudioPcm(audioFallbackFrame);
                                int pushCount = Interlocked.Increment(ref audioFallbackFramesPushed);
                                if (pushCount == 1 || (pushCount % 250) == 0)
                                {
                                    _log.Information(
                                        "WorkerHost: mic fallback PCM push count={Count}",
                                        pushCount);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Debug(ex, "WorkerHost: silent audio push 실패");
                        }
                    },
                    state: null,
                    dueTime: TimeSpan.FromSeconds(1),
                    period: TimeSpan.FromMilliseconds(20));
            }

            // 9) mediasoup transport + producer 생성.
            client = new MediasoupSignalingClient(_signaling);
            // Capacity counts the screen video producer, plus one for the camera and one for
            // audio. For example, camera with audio gives 2 + 1 = 3.
            int producerCapacity = (args.EnableCamera ? 2 : 1) + (localAudioMixed ? 1 : 0);
            var producers = new List<string>(producerCapacity);

            // 9b) router RTP capabilities → device Load.
            string routerCapsJson = await client.GetRouterRtpCapabilitiesAsync(args.RoomId, ct)
                .ConfigureAwait(false);
            // The router capabilities are loaded into each publisher's device before any transport
            // is created from that device.
            screenPublisher.Device.Load(routerCapsJson);
            if (localCameraPublisher is not null)
            {
                localCameraPublisher.Device.Load(routerCapsJson);
            }
            _log.Information("Device loaded with router rtpCapabilities len={Len}", routerCapsJson.Length);

            // Screen video and the mixed audio share this first transport.
            var sendTransport = await CreateSendTransportAsync(screenPublisher, "screen+audio")
                .ConfigureAwait(false);
            localSendTransport = sendTransport;

            var videoPayload = AlvaTo.ScreenShare.Worker.WebRtc.MediaProducerPayloadPolicy
                .CreateScreenVideo(publishLayer, args.PeerId);
            // Produce returns the native producer and its id. The producer is stored in its
            // rollback local before its id is recorded.
            var (videoProducer, videoProducerId) = sendTransport.Produce(
                screenPublisher.VideoTrack!,
                videoPayload.EncodingsJson,
                videoPayload.CodecOptionsJson,
                videoPayload.AppDataJson);
            localVideoProducer = videoProducer;
            producers.Add(videoProducerId);
            _log.Information("video producer 생성 id={Pid}", videoProducerId);

            // 11) audio producer (AudioMode.None 시 skip).
            if (localAudioMixed)
            {
                // The audio payload is built from AudioSource and PeerId, and it is produced on
                // the same transport as the screen video.
                var audioPayload = AlvaTo.ScreenShare.Worker.WebRtc.MediaProducerPayloadPolicy
                    .CreateAudio(args.AudioSource, args.PeerId);
                var (audioProducer, audioProducerId) = sendTransport.Produce(
                    screenPublisher.AudioTrack!,
                    audioPayload.EncodingsJson,
                    audioPayload.CodecOptionsJson,
                    audioPayload.AppDataJson);
                localAudioProducer = audioProducer;
                producers.Add(audioProducerId);
                _log.Information(
                    "audio producer 생성 id={Pid} source={Source}",
                    audioProducerId,
                    args.AudioSource);
            }

            if (localCameraPublisher is not null && localCameraLayer is not null)
            {
                // The camera uses a second transport, created from its own publisher's device.
                var cameraSendTransport = await CreateSendTransportAsync(
                        localCameraPublisher,
                        "camera")
                    .ConfigureAwait(false);
                localCameraSendTransport = cameraSendTransport;

                var cameraPayload = AlvaTo.ScreenShare.Worker.WebRtc.MediaProducerPayloadPolicy
                    .CreateCameraVideo(localCameraLayer, args.PeerId);
                var (cameraProducer, cameraProducerId) = cameraSendTransport.Produce(
                    localCameraPublisher.VideoTrack!,
                    cameraPayload.EncodingsJson,
                    cameraPayload.CodecOptionsJson,
                    cameraPayload.AppDataJson);
                localCameraVideoProducer = cameraProducer;
                producers.Add(cameraProducerId);
                _log.Information(
                    "camera video producer 생성 id={Pid} size={Width}x{Height} bitrate={Bitrate}",
                    cameraProducerId,
                    localCameraLayer.TargetWidth,
                    localCameraLayer.TargetHeight,
                    localCameraLayer.MaxBitrateBps);
            }

            // 12) announce.
            await session.AnnounceSharingAsync(ct).ConfigureAwait(false);
            _log.Information("screen-sharing-state isSharing=true 전송 완료");

            // Resources are bundled only after the announce succeeds, so an announce failure still
            // goes through the rollback below. From here, the session's dispose callback owns
            // teardown of everything passed in; the signaling client is not part of the bundle.
            localResources = new PipelineResources(
                device: device,
                capture: localCapture,
                pipeline: localPipeline,
                publisher: screenPublisher,
                sendTransport: localSendTransport,
                cameraPublisher: localCameraPublisher,
                cameraSendTransport: localCameraSendTransport,
                videoProducer: localVideoProducer,
                cameraVideoProducer: localCameraVideoProducer,
                audioProducer: localAudioProducer,
                cameraCapture: localCameraCapture,
                cameraPipeline: localCameraPipeline,
                audioCapturer: localAudioCapturer,
                audioSilenceTimer: localAudioSilenceTimer,
                stats: stats,
                statsHandler: localStatsHandler,
                screenStatsSampler: screenStatsSampler,
                cameraStatsSampler: cameraStatsSampler,
                producers: producers,
                videoRouter: localVideoRouter,
                captureRouter: localCaptureRouter,
                cameraVideoRouter: localCameraRouter,
                cameraCaptureRouter: localCameraCaptureRouter,
                audioRouter: localAudioRouter,
                snapshot: localSnapshot,
                log: _log);
            return session;
        }
        catch (Exception)
        {
            // Rollback — 그동안 만든 자원 역순 dispose.
            if (localCapture is not null)
            {
                // The capture router is unsubscribed and capture is stopped first, so no new
                // frames reach the encoders while they are disposed.
                if (localCaptureRouter is not null)
                {
                    localCapture.FrameArrived -= localCaptureRouter;
                }
                // Each rollback step has its own try/catch that logs at Debug, so one failure does
                // not skip the steps after it.
                try { await localCapture.StopAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: capture.Stop"); }
            }
            if (localCameraCapture is not null)
            {
                if (localCameraCaptureRouter is not null)
                {
                    localCameraCapture.FrameArrived -= localCameraCaptureRouter;
                }
                try { await localCameraCapture.StopAsync().ConfigureAwait(false); }
                catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: cameraCapture.Stop"); }
            }
            if (localSnapshot is not null)
            {
                try { localSnapshot.Dispose(); }
                catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: snapshot.Dispose"); }
            }
            if (localStats is not null)
            {
                try
                {
                    localStats.Stop();
                    if (localStatsHandler is not null)
                    {
                        localStats.SampleProduced -= localStatsHandler;
                    }
                    localStats.Dispose();
                }
                catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: stats dispose"); }
            }
            // Both sampler disposals are started before either one is awaited.
            var screenSamplerDispose = screenStatsSampler?.DisposeAsync() ?? ValueTask.CompletedTask;
            var cameraSamplerDispose = cameraStatsSampler?.DisposeAsync() ?? ValueTask.CompletedTask;
            await screenSamplerDispose.ConfigureAwait(false);
            await cameraSamplerDispose.ConfigureAwait(false);
            if (localAudioCapturer is not null)
            {
                try { await localAudioCapturer.StopAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: audioCapturer.Stop"); }
                try { await localAudioCapturer.DisposeAsync().ConfigureAwait(false); }
                catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: audioCapturer.Dispose"); }
            }
            if (localAudioSilenceTimer is not null)
            {
                try { await localAudioSilenceTimer.DisposeAsync().ConfigureAwait(false); }
                catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: audioSilenceTimer.Dispose"); }
            }
            if (localPipeline is not null)
            {
                try { await localPipeline.DisposeAsync().ConfigureAwait(false); }
                catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: pipeline.Dispose"); }
            }
            if (localCameraCapture is not null)
            {
                try { await localCameraCapture.DisposeAsync().ConfigureAwait(false); }
                catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: cameraCapture.Dispose"); }
            }
            if (localCameraPipeline is not null)
            {
                try { await localCameraPipeline.DisposeAsync().ConfigureAwait(false); }
                catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: cameraPipeline.Dispose"); }
            }
            // Producer → SendTransport → MediasoupPublisher 순서로 정리.
            try { localVideoProducer?.Dispose(); }
            catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: videoProducer.Dispose"); }
            try { localCameraVideoProducer?.Dispose(); }
            catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: cameraVideoProducer.Dispose"); }
            try { localAudioProducer?.Dispose(); }
            catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: audioProducer.Dispose"); }
            // Each transport is closed before it is disposed, camera transport first, and all of
            // this happens after the producers are disposed.
            try { localCameraSendTransport?.Close(); }
            catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: cameraSendTransport.Close"); }
            try { localCameraSendTransport?.Dispose(); }
            catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: cameraSendTransport.Dispose"); }
            try { localSendTransport?.Close(); }
            catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: sendTransport.Close"); }
            try { localSendTransport?.Dispose(); }
            catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: sendTransport.Dispose"); }
            if (localPublisher is not null)
            {
                try { await localPublisher.DisposeAsync().ConfigureAwait(false); }
                catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: publisher.Dispose"); }
            }
            if (localCameraPublisher is not null)
            {
                try { await localCameraPublisher.DisposeAsync().ConfigureAwait(false); }
                catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: cameraPublisher.Dispose"); }
            }
            // Screen capture is disposed only after the producers, transports and publishers.
            if (localCapture is not null)
            {
                try { await localCapture.DisposeAsync().ConfigureAwait(false); }
                catch (Exception rollbackEx) { _log.Debug(rollbackEx, "rollback: capture.Dispose"); }
            }

            // The try/finally disposes the session even if the device throws. The session's
            // dispose callback sees localResources as null and disposes nothing a second time.
            try
            {
                device.Dispose();
            }
            finally
            {
                await session.DisposeAsync().ConfigureAwait(false);
            }
            // Rethrows the original exception with its stack trace, so StartAsync releases the
            // gate and leaves _session null.
            throw;
        }
    }

    /// <inheritdoc />
    public async Task StartAsync(
        AlvaTo.ScreenShare.Worker.Commands.WorkerStartArgs args,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(args);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The wait honors ct. A cancelled wait throws before the try block, so the finally does
        // not release a gate it never took.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again inside the gate, because a DisposeAsync may have completed while this
            // call was waiting.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A second start while a session exists is rejected instead of replacing the session.
            if (_session is not null)
            {
                throw new InvalidOperationException("WorkerHost 이미 실행 중 — StopAsync 후 재시작");
            }

            // If the build throws, _session stays null and the gate is released, so a later
            // StartAsync can retry.
            var session = await _buildPipeline(args, ct).ConfigureAwait(false);
            // _session is assigned before _running is raised, so IsRunning is true only once a
            // session is stored.
            _session = session;
            Volatile.Write(ref _running, 1);
            _log.Information(
                "WorkerHost 시작 완료 room={Room} peer={Peer} audio={Audio}",
                args.RoomId,
                args.PeerId,
                args.AudioMode);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public Task SetTracksAsync(bool pinned, CancellationToken ct)
    {
        // This takes no gate. It reads _session once, so a concurrent stop either sees the old
        // session or returns early.
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A pin change flows through session.SetPinned into the pin callback built in
        // BuildPipelineAsync. That callback pauses or resumes the screen encoder and, in
        // pause-until-pinned mode, updates the snapshot selection.
        var snapshot = _session;
        if (snapshot is null)
        {
            _log.Debug("WorkerHost.SetTracksAsync: 실행 중 아님 — 무시 (pinned={Pinned})", pinned);
            return Task.CompletedTask;
        }

        snapshot.SetPinned(pinned);

        _log.Information("WorkerHost SetTracks pinned={Pinned}", pinned);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken ct)
    {
        // There is no disposed check here: after dispose, _session is null and StopCoreAsync
        // returns at once. Exceptions from session teardown propagate to the caller.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Dispose 진입 시 _gate.WaitAsync로 in-flight StartAsync/StopAsync 완료까지 대기.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Repeated dispose calls return here without touching the session.
            if (_disposed)
            {
                return;
            }

            // The flag is set before stopping, so the host counts as disposed even if teardown
            // throws. That exception is logged and not rethrown.
            _disposed = true;
            await StopCoreAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "WorkerHost dispose 중 stop 실패");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary><see cref="StopAsync"/>/<see cref="DisposeAsync"/>의 공통 — 역순 dispose.</summary>
    private async Task StopCoreAsync()
    {
        // Callers hold _gate, so no StartAsync can assign a new session during this method.
        var snapshot = _session;
        if (snapshot is null)
        {
            return;
        }

        // The session and the running flag are cleared before the awaited dispose, so
        // SetTracksAsync and IsRunning stop seeing the session while teardown is in progress.
        _session = null;
        Volatile.Write(ref _running, 0);

        await snapshot.DisposeAsync().ConfigureAwait(false);
        _log.Information("WorkerHost 정지 완료");
    }

    /// <summary>
    /// Copies the native ICE route into the stats model field by field.
    /// </summary>
    private static IceRouteStats ToIceRouteStats(RtcStatsIceRoute route)
    {
        return new IceRouteStats(
            route.LocalCandidateType,
            route.RemoteCandidateType,
            route.Protocol,
            route.LocalNetworkType,
            route.State,
            route.UsesHostCandidate);
    }

    /// <summary>
    /// For example, local host, remote srflx, protocol udp, no network type and state connected
    /// give "host-&gt;srflx/udp/?/connected"; a missing route gives "-".
    /// </summary>
    private static string FormatIceRoute(IceRouteStats? route)
    {
        if (route is null)
        {
            return "-";
        }

        return $"{route.LocalCandidateType}->{route.RemoteCandidateType}/{route.Protocol}/{route.LocalNetworkType ?? "?"}/{route.State ?? "?"}";
    }

    /// <summary>자원 묶음 — transport/producer는 mediasoup 라이브러리 graceful teardown.</summary>
    private sealed class PipelineResources : IAsyncDisposable
    {
        /// <summary>
        /// Owns everything a successful build produced; the nullable fields are the optional
        /// camera, audio, stats and snapshot parts.
        /// </summary>
        private readonly D3D11DeviceHolder _device;
        private readonly WgcCaptureSource _capture;
        private readonly EncoderPipeline _pipeline;
        private readonly CameraFrameTextureSource? _cameraCapture;
        private readonly EncoderPipeline? _cameraPipeline;
        private readonly MediasoupPublisher _publisher;
        private readonly WebRtcSendTransport _sendTransport;
        private readonly MediasoupPublisher? _cameraPublisher;
        private readonly WebRtcSendTransport? _cameraSendTransport;
        private readonly WebRtcProducer _videoProducer;
        private readonly WebRtcProducer? _cameraVideoProducer;
        private readonly WebRtcProducer? _audioProducer;
        private readonly Audio.Wasapi.WasapiCapturer? _audioCapturer;
        private readonly Timer? _audioSilenceTimer;
        private readonly StatsCollector _stats;
        private readonly EventHandler<AlvaTo.ScreenShare.Worker.Commands.StatsSnapshot>? _statsHandler;
        private readonly AlvaTo.ScreenShare.Worker.WebRtc.SenderStatsSampler? _screenStatsSampler;
        private readonly AlvaTo.ScreenShare.Worker.WebRtc.SenderStatsSampler? _cameraStatsSampler;
        private readonly EventHandler<AlvaTo.ScreenShare.Worker.Encoding.EncodedVideoFrame> _videoRouter;
        private readonly EventHandler<Capture.CapturedFrame>? _captureRouter;
        private readonly EventHandler<AlvaTo.ScreenShare.Worker.Encoding.EncodedVideoFrame>? _cameraVideoRouter;
        private readonly EventHandler<Capture.CapturedFrame>? _cameraCaptureRouter;
        private readonly EventHandler<PcmFrame>? _audioRouter;
        private readonly Base64SnapshotPublisher? _snapshot;
        private readonly Serilog.ILogger _log;

        /// <summary>
        /// Producer ids in creation order: screen video, then audio if mixed, then camera if
        /// enabled.
        /// </summary>
        public IReadOnlyList<string> Producers { get; }

        /// <summary>
        /// Only the screen encoder is paused or resumed; camera and audio capture keep running.
        /// </summary>
        public void SetActive(bool active)
        {
            _pipeline.SetActive(active);
        }

        public PipelineResources(
            D3D11DeviceHolder device,
            WgcCaptureSource capture,
            EncoderPipeline pipeline,
            MediasoupPublisher publisher,
            WebRtcSendTransport sendTransport,
            MediasoupPublisher? cameraPublisher,
            WebRtcSendTransport? cameraSendTransport,
            WebRtcProducer videoProducer,
            WebRtcProducer? cameraVideoProducer,
            WebRtcProducer? audioProducer,
            CameraFrameTextureSource? cameraCapture,
            EncoderPipeline? cameraPipeline,
            Audio.Wasapi.WasapiCapturer? audioCapturer,
            Timer? audioSilenceTimer,
            StatsCollector stats,
            EventHandler<AlvaTo.ScreenShare.Worker.Commands.StatsSnapshot>? statsHandler,
            AlvaTo.ScreenShare.Worker.WebRtc.SenderStatsSampler? screenStatsSampler,
            AlvaTo.ScreenShare.Worker.WebRtc.SenderStatsSampler? cameraStatsSampler,
            IReadOnlyList<string> producers,
            EventHandler<AlvaTo.ScreenShare.Worker.Encoding.EncodedVideoFrame> videoRouter,
            EventHandler<Capture.CapturedFrame>? captureRouter,
            EventHandler<AlvaTo.ScreenShare.Worker.Encoding.EncodedVideoFrame>? cameraVideoRouter,
            EventHandler<Capture.CapturedFrame>? cameraCaptureRouter,
            EventHandler<PcmFrame>? audioRouter,
            Base64SnapshotPublisher? snapshot,
            Serilog.ILogger log)
        {
            // Only stores references; nothing is started or subscribed in this constructor.
            _device = device;
            _capture = capture;
            _pipeline = pipeline;
            _cameraCapture = cameraCapture;
            _cameraPipeline = cameraPipeline;
            _publisher = publisher;
            _sendTransport = sendTransport;
            _cameraPublisher = cameraPublisher;
            _cameraSendTransport = cameraSendTransport;
            _videoProducer = videoProducer;
            _cameraVideoProducer = cameraVideoProducer;
            _audioProducer = audioProducer;
            _audioCapturer = audioCapturer;
            _audioSilenceTimer = audioSilenceTimer;
            _stats = stats;
            _statsHandler = statsHandler;
            _screenStatsSampler = screenStatsSampler;
            _cameraStatsSampler = cameraStatsSampler;
            Producers = producers;
            _videoRouter = videoRouter;
            _captureRouter = captureRouter;
            _cameraVideoRouter = cameraVideoRouter;
            _cameraCaptureRouter = cameraCaptureRouter;
            _audioRouter = audioRouter;
            _snapshot = snapshot;
            _log = log;
        }

        /// <summary>역순 dispose — 자원 해제 타이밍 명확화. 타임아웃은 WorkerMediaSession 책임.</summary>
        public async ValueTask DisposeAsync()
        {
            // Each teardown step is wrapped on its own. The snapshot and stats steps log failures
            // at Debug, and the later capture and media steps log them at Warning.
            try { _snapshot?.Dispose(); }
            catch (Exception ex) { _log.Debug(ex, "teardown: snapshot dispose"); }

            // 1) stats 정지.
            try
            {
                _stats.Stop();
                if (_statsHandler is not null)
                {
                    _stats.SampleProduced -= _statsHandler;
                }

                _stats.Dispose();
            }
            catch (Exception ex) { _log.Debug(ex, "teardown: stats unsubscribe"); }

            // 1a) sender-stats sampler dispose.
            var screenSamplerDispose = _screenStatsSampler?.DisposeAsync() ?? ValueTask.CompletedTask;
            var cameraSamplerDispose = _cameraStatsSampler?.DisposeAsync() ?? ValueTask.CompletedTask;
            await screenSamplerDispose.ConfigureAwait(false);
            await cameraSamplerDispose.ConfigureAwait(false);

            // 1.5) capture/encoding 이벤트 차단.
            try
            {
                // Handlers are detached before the sources stop, so late events no longer reach
                // encoders or publishers that are being torn down.
                _capture.FrameArrived -= _captureRouter;
            }
            catch (Exception ex) { _log.Debug(ex, "teardown: captureRouter unsubscribe"); }
            try
            {
                _pipeline.LayerFrameEncoded -= _videoRouter;
            }
            catch (Exception ex) { _log.Debug(ex, "teardown: videoRouter unsubscribe"); }
            try
            {
                if (_cameraPipeline is not null && _cameraVideoRouter is not null)
                {
                    _cameraPipeline.LayerFrameEncoded -= _cameraVideoRouter;
                }
            }
            catch (Exception ex) { _log.Debug(ex, "teardown: cameraVideoRouter unsubscribe"); }
            try
            {
                if (_cameraCapture is not null && _cameraCaptureRouter is not null)
                {
                    _cameraCapture.FrameArrived -= _cameraCaptureRouter;
                }
            }
            catch (Exception ex) { _log.Debug(ex, "teardown: cameraCaptureRouter unsubscribe"); }
            try
            {
                if (_audioCapturer is not null && _audioRouter is not null)
                {
                    _audioCapturer.FrameArrived -= _audioRouter;
                }
            }
            catch (Exception ex) { _log.Debug(ex, "teardown: audioRouter unsubscribe"); }

            try
            {
                // Sources are stopped before anything is disposed: the screen, then the camera,
                // then audio, then the silence timer that also pushes audio.
                await _capture.StopAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) { _log.Warning(ex, "teardown: capture.Stop"); }

            if (_cameraCapture is not null)
            {
                try
                {
                    await _cameraCapture.StopAsync().ConfigureAwait(false);
                }
                catch (Exception ex) { _log.Warning(ex, "teardown: cameraCapture.Stop"); }
            }
            if (_audioCapturer is not null)
            {
                try { await _audioCapturer.StopAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) { _log.Warning(ex, "teardown: audioCapturer.Stop"); }
            }

            if (_audioSilenceTimer is not null)
            {
                try { await _audioSilenceTimer.DisposeAsync().ConfigureAwait(false); }
                catch (Exception ex) { _log.Warning(ex, "teardown: audioSilenceTimer.Dispose"); }
            }
            // The captures are disposed before the encoders they feed.
            try
            {
                await _capture.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex) { _log.Warning(ex, "teardown: capture.Dispose"); }
            if (_cameraCapture is not null)
            {
                try
                {
                    await _cameraCapture.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception ex) { _log.Warning(ex, "teardown: cameraCapture.Dispose"); }
            }
            if (_audioCapturer is not null)
            {
                try { await _audioCapturer.DisposeAsync().ConfigureAwait(false); }
                catch (Exception ex) { _log.Warning(ex, "teardown: audioCapturer.Dispose"); }
            }
            try
            {
                await _pipeline.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex) { _log.Warning(ex, "teardown: pipeline.Dispose"); }
            if (_cameraPipeline is not null)
            {
                try
                {
                    await _cameraPipeline.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception ex) { _log.Warning(ex, "teardown: cameraPipeline.Dispose"); }
            }
            // dispose 순서 Producer → SendTransport → MediasoupPublisher.
            try { _videoProducer?.Dispose(); }
            catch (Exception ex) { _log.Warning(ex, "teardown: videoProducer.Dispose"); }
            try { _cameraVideoProducer?.Dispose(); }
            catch (Exception ex) { _log.Warning(ex, "teardown: cameraVideoProducer.Dispose"); }
            try { _audioProducer?.Dispose(); }
            catch (Exception ex) { _log.Warning(ex, "teardown: audioProducer.Dispose"); }
            // Transports are closed and then disposed, camera before screen, after all producers
            // are gone.
            try { _cameraSendTransport?.Close(); }
            catch (Exception ex) { _log.Warning(ex, "teardown: cameraSendTransport.Close"); }
            try { _cameraSendTransport?.Dispose(); }
            catch (Exception ex) { _log.Warning(ex, "teardown: cameraSendTransport.Dispose"); }
            try { _sendTransport?.Close(); }
            catch (Exception ex) { _log.Warning(ex, "teardown: sendTransport.Close"); }
            try { _sendTransport?.Dispose(); }
            catch (Exception ex) { _log.Warning(ex, "teardown: sendTransport.Dispose"); }
            // Publishers are disposed after the transports that were created from their devices.
            try { await _publisher.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) { _log.Warning(ex, "teardown: publisher.Dispose"); }
            if (_cameraPublisher is not null)
            {
                try { await _cameraPublisher.DisposeAsync().ConfigureAwait(false); }
                catch (Exception ex) { _log.Warning(ex, "teardown: cameraPublisher.Dispose"); }
            }
            // device는 나머지 자원 정리가 끝난 뒤에 해제.
            try { _device.Dispose(); }
            catch (Exception ex) { _log.Warning(ex, "teardown: device.Dispose"); }
        }
    }

}
