/*
 * Fans each captured GPU frame out to one encoder per simulcast layer, downscaling it for that
 * layer and throttling it to the layer's frame rate before encoding; output from every layer is
 * re-raised through one event. Configure must size the downscalers and StartAsync must create the
 * encoders; frames that arrive before start are released and dropped. Per-layer state lives in
 * parallel arrays indexed by layer, guarded by that layer's semaphore while a frame, a keepalive
 * or disposal works on it. A timer re-encodes the last scaled texture of quiet layers. Keyframe
 * and rate requests are stored as flags and targets, and reach the encoder only on the layer's
 * next frame or keepalive.
 */
using System.Diagnostics;
using AlvaTo.ScreenShare.Worker.Capture;
using AlvaTo.ScreenShare.Worker.Encoding.MediaFoundation;
using Serilog;
using Vortice.Direct3D11;

namespace AlvaTo.ScreenShare.Worker.Encoding;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public sealed class EncoderPipeline : IAsyncDisposable
{
    /// <summary>
    /// Half the maximum keyframe interval, so the timer ticks twice per interval; if that interval
    /// were 2 s, ticks would come every 1 s.
    /// </summary>
    private static readonly TimeSpan KeepaliveTickInterval =
        TimeSpan.FromMilliseconds(SimulcastLayerSpec.MaxKeyframeInterval.TotalMilliseconds / 2.0);

    /// <summary>
    /// Every per-layer array below has one slot per layer at the same index as this array, sized in
    /// the constructor.
    /// </summary>
    private readonly SimulcastLayerSpec[] _layers;
    private readonly ILogger _log;
    private readonly Func<SimulcastLayerSpec, CancellationToken, Task<IVideoEncoder>> _createEncoder;
    private readonly IVideoEncoder[] _encoders;
    private readonly VideoProcessorDownscaler[] _downscalers;
    private readonly SemaphoreSlim[] _locks;
    /// <summary>
    /// Timestamp of the last frame encoded from capture or keepalive; TimeSpan.MinValue means
    /// nothing has been encoded yet, and the keepalive treats that as due.
    /// </summary>
    private readonly TimeSpan[] _lastTimestamps;
    /// <summary>
    /// Earliest capture timestamp the layer accepts next; earlier frames are dropped.
    /// </summary>
    private readonly TimeSpan[] _nextTimestamps;
    /// <summary>
    /// Fixed from the layer's configured fps and used only by the keepalive path; the capture path
    /// uses the target framerate instead.
    /// </summary>
    private readonly TimeSpan[] _frameInterval;
    /// <summary>
    /// Written by HandleEncoderControl without taking the layer lock, and read by the encode and
    /// keepalive paths.
    /// </summary>
    private readonly NetworkRates[] _targetRates;
    /// <summary>
    /// Rates last handed to the encoder. It starts equal to the target, so no rate call is made
    /// until the target changes.
    /// </summary>
    private readonly NetworkRates[] _appliedRates;
    private readonly bool[] _rateControlWarningLogged;
    /// <summary>
    /// 1 while a keyframe request waits; it is cleared with CompareExchange, so each request
    /// reaches the encoder once.
    /// </summary>
    private readonly int[] _pendingKeyframes;
    /// <summary>
    /// 1 for active, 0 for inactive; stored as int so Interlocked can swap it.
    /// </summary>
    private readonly int[] _layerActive;
    /// <summary>
    /// Last downscaled texture per layer, owned here: a replaced one is disposed, and the rest are
    /// released on dispose.
    /// </summary>
    private readonly ID3D11Texture2D?[] _lastNv12;
    private bool _started;
    /// <summary>
    /// Makes DisposeAsync start the dispose work at most once; _disposed is volatile because the
    /// frame paths read it without this lock.
    /// </summary>
    private readonly object _disposeGate = new();
    private volatile bool _disposed;
    private Task? _disposeTask;
    private Timer? _keepaliveTimer;
    /// <summary>
    /// 1 while a keepalive run is in flight, so overlapping timer ticks are skipped.
    /// </summary>
    private int _keepaliveRunning;
    /// <summary>False keeps the layer rates fixed: encoder-control requests may then only ask for keyframes.</summary>
    private readonly bool _allowDynamicLayerConfiguration;

    public event EventHandler<EncodedVideoFrame>? LayerFrameEncoded;

    /// <summary>
    /// Builds each layer's encoder through H264EncoderFactory with forceSoftware passed through.
    /// </summary>
    public EncoderPipeline(
        ID3D11Device device,
        SimulcastLayerSpec[] layers,
        ILogger logger,
        bool forceSoftware = false,
        bool startActive = true,
        bool allowDynamicLayerConfiguration = true)
        : this(
            device,
            layers,
            logger,
            (layer, ct) => H264EncoderFactory.CreateAndStartAsync(device, layer, logger, ct, forceSoftware),
            startActive,
            allowDynamicLayerConfiguration)
    {
    }

    /// <summary>
    /// Takes the encoder factory directly; throws on null arguments or an empty layer array.
    /// </summary>
    internal EncoderPipeline(
        ID3D11Device device,
        SimulcastLayerSpec[] layers,
        ILogger logger,
        Func<SimulcastLayerSpec, CancellationToken, Task<IVideoEncoder>> createEncoder,
        bool startActive = true,
        bool allowDynamicLayerConfiguration = true)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(layers);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(createEncoder);
        if (layers.Length == 0)
        {
            throw new ArgumentException("layers 가 비어 있음", nameof(layers));
        }

        _layers = layers;
        _log = logger.ForContext<EncoderPipeline>();
        _createEncoder = createEncoder;
        _allowDynamicLayerConfiguration = allowDynamicLayerConfiguration;
        _encoders = new IVideoEncoder[layers.Length];
        _downscalers = new VideoProcessorDownscaler[layers.Length];
        _locks = new SemaphoreSlim[layers.Length];
        _lastTimestamps = new TimeSpan[layers.Length];
        _nextTimestamps = new TimeSpan[layers.Length];
        _frameInterval = new TimeSpan[layers.Length];
        _targetRates = new NetworkRates[layers.Length];
        _appliedRates = new NetworkRates[layers.Length];
        _rateControlWarningLogged = new bool[layers.Length];
        _pendingKeyframes = new int[layers.Length];
        _layerActive = new int[layers.Length];
        _lastNv12 = new ID3D11Texture2D[layers.Length];
        for (var i = 0; i < layers.Length; i++)
        {
            _downscalers[i] = new VideoProcessorDownscaler(device);
            _locks[i] = new SemaphoreSlim(1, 1);
            _lastTimestamps[i] = TimeSpan.MinValue;
            _nextTimestamps[i] = TimeSpan.MinValue;
            // For example 30 fps gives about 33.3 ms; an fps of 0 or less is clamped to 1, giving
            // 1 s.
            _frameInterval[i] = TimeSpan.FromSeconds(1 / (double)Math.Max(1, layers[i].Fps));
            // The target starts at the layer's maximum bitrate and its fps.
            _targetRates[i] = new NetworkRates(layers[i].MaxBitrateBps, Math.Max(1, layers[i].Fps));
            _appliedRates[i] = _targetRates[i];
            _layerActive[i] = startActive ? 1 : 0;
        }
    }

    public IReadOnlyList<SimulcastLayerSpec> Layers => _layers;

    /// <summary>
    /// Flags only the first layer whose rid matches ordinally (case-sensitive). The capture path
    /// hands the flag to the encoder on the layer's next frame, even one it drops; the keepalive
    /// path does not read it.
    /// </summary>
    public void RequestKeyframe(string rid)
    {
        for (var i = 0; i < _layers.Length; i++)
        {
            if (string.Equals(_layers[i].Rid, rid, StringComparison.Ordinal))
            {
                Interlocked.Exchange(ref _pendingKeyframes[i], 1);
                _log.Information("EncoderPipeline external keyframe request layer={Rid}", rid);
                return;
            }
        }

        _log.Debug("EncoderPipeline external keyframe request unknown layer={Rid}", rid);
    }

    /// <summary>
    /// Encoder-control request from the remote peer for one rid: a keyframe request is passed on as
    /// <see cref="RequestKeyframe"/>, and positive target rates become the layer's target (the
    /// framerate never above the layer fps), applied to the encoder on its next frame. Rates are
    /// left alone when dynamic layer configuration is off. Unknown rids are ignored.
    /// </summary>
    public void HandleEncoderControl(AlvaTo.WebRTC.WebRtcFactory.EncoderControlRequest request)
    {
        if (request.RequestKeyframe)
        {
            RequestKeyframe(request.Rid);
        }

        // Returns when neither rate is positive; if only one is positive, the other keeps its
        // current target.
        if (!_allowDynamicLayerConfiguration || (request.TargetBitrateBps <= 0 && request.TargetFramerate <= 0))
        {
            return;
        }

        for (var i = 0; i < _layers.Length; i++)
        {
            if (string.Equals(_layers[i].Rid, request.Rid, StringComparison.Ordinal))
            {
                var current = _targetRates[i];
                // For example, on a 30 fps layer a request of framerate 60 with bitrate 0 keeps
                // the current bitrate and sets framerate 30.
                _targetRates[i] = new NetworkRates(
                    request.TargetBitrateBps > 0 ? request.TargetBitrateBps : current.BitrateBps,
                    request.TargetFramerate > 0 ? Math.Min(request.TargetFramerate, Math.Max(1, _layers[i].Fps)) : current.Framerate);
                return;
            }
        }
    }

    /// <summary>
    /// Applies to all layers at once. A reactivated layer asks its encoder for a keyframe directly;
    /// before StartAsync the encoders are null and nothing is requested.
    /// </summary>
    public void SetActive(bool active)
    {
        for (var i = 0; i < _layers.Length; i++)
        {
            var previous = Interlocked.Exchange(ref _layerActive[i], active ? 1 : 0);
            if (active && previous == 0)
            {
                // A reactivated layer restarts from a keyframe instead of
                // resuming with stale references.
                _encoders[i]?.RequestKeyframe();
            }
        }

        _log.Information("EncoderPipeline layer active={Active}", active);
    }

    /// <summary>
    /// Throws once disposed; each layer's downscaler is sized from the same source to that layer's
    /// target size.
    /// </summary>
    public void Configure(int sourceWidth, int sourceHeight)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        for (var i = 0; i < _layers.Length; i++)
        {
            _downscalers[i].Configure(
                sourceWidth,
                sourceHeight,
                _layers[i].TargetWidth,
                _layers[i].TargetHeight);
        }
    }

    /// <summary>
    /// Encoders are created one after another, and _started is set only after all exist; a later
    /// call after that returns at once.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started)
        {
            return;
        }

        for (var i = 0; i < _encoders.Length; i++)
        {
            var encoder = await _createEncoder(_layers[i], ct).ConfigureAwait(false);
            // Subscribed before the encoder is stored, so every encoded frame goes through
            // OnEncoderFrameEncoded.
            encoder.FrameEncoded += OnEncoderFrameEncoded;
            _encoders[i] = encoder;
        }

        _started = true;
        _log.Information(
            "EncoderPipeline 시작 layers=[{Layers}]",
            string.Join(",", _layers.Select(l => $"{l.Rid}@{l.TargetWidth}x{l.TargetHeight}/{l.Fps}fps")));
        // The first tick comes one MaxKeyframeInterval after start, then every
        // KeepaliveTickInterval.
        _keepaliveTimer = new Timer(
            state =>
            {
                // A tick that finds a run still in flight does nothing.
                if (Interlocked.CompareExchange(ref _keepaliveRunning, 1, 0) != 0)
                {
                    return;
                }

                // The work runs on the thread pool; failures are logged at debug level and the
                // in-flight flag is cleared in finally.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await EmitKeepaliveIfDueAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.Debug(ex, "EncoderPipeline keepalive tick 실패");
                    }
                    finally
                    {
                        Volatile.Write(ref _keepaliveRunning, 0);
                    }
                });
            },
            null,
            SimulcastLayerSpec.MaxKeyframeInterval,
            KeepaliveTickInterval);
    }

    /// <summary>
    /// Owns frame.Texture: before start it is disposed at once, otherwise after all layers finish.
    /// </summary>
    public async Task OnCapturedFrameAsync(CapturedFrame frame, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_started)
        {
            frame.Texture.Dispose();
            return;
        }

        var tasks = new Task[_encoders.Length];
        for (var i = 0; i < _encoders.Length; i++)
        {
            // All layers share one frame and run in parallel; frame.Texture is released once below,
            // after every layer has finished with it, encoded or dropped.
            tasks[i] = ProcessLayerAsync(i, frame, ct);
        }

        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        finally
        {
            frame.Texture.Dispose();
        }
    }

    /// <summary>
    /// Per layer: take the lock, check state, apply rates, drop frames that come too early,
    /// downscale, deliver any pending keyframe, and encode.
    /// </summary>
    private async Task ProcessLayerAsync(int layerIndex, CapturedFrame frame, CancellationToken ct)
    {
        var gate = _locks[layerIndex];
        // Cancellation while waiting throws before try, so the gate is not released.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Dispose may have begun while this call waited for the lock.
            if (_disposed)
            {
                return;
            }

            if (!_started)
            {
                return;
            }

            var encoder = _encoders[layerIndex];
            // An inactive layer encodes nothing; reactivation requests a keyframe.
            if (encoder is null || Volatile.Read(ref _layerActive[layerIndex]) == 0)
            {
                return;
            }

            // Apply the target rates before the frame-skip path so rate changes
            // take effect even while frames are being dropped.
            var targetRates = _targetRates[layerIndex];
            ApplyRates(layerIndex, encoder, targetRates);
            // For example, a 30 fps layer targeted at 15 fps spaces frames 66.7 ms apart; a target
            // above the layer fps is capped at that fps.
            var minimumFrameInterval =
                TimeSpan.FromSeconds(1.0 / Math.Max(1, Math.Min(_layers[layerIndex].Fps, targetRates.Framerate)));

            // A dropped frame still passes on a pending keyframe, so the next encoded frame starts
            // from one.
            if (frame.Timestamp < _nextTimestamps[layerIndex])
            {
                if (Interlocked.CompareExchange(ref _pendingKeyframes[layerIndex], 0, 1) == 1)
                {
                    encoder.RequestKeyframe();
                }

                return;
            }

            // Lets the keepalive see that this layer is receiving frames.
            _lastTimestamps[layerIndex] = frame.Timestamp;

            // The next frame is accepted one interval after this frame's timestamp.
            _nextTimestamps[layerIndex] = frame.Timestamp + minimumFrameInterval;

            var downscaler = _downscalers[layerIndex];
            // A null result skips this frame, though _nextTimestamps has already moved forward.
            var scaled = downscaler.Downscale(frame.Texture);
            if (scaled is null)
            {
                return;
            }

            // Keep the scaled texture as the keepalive snapshot. It is stored before
            // EncodeAsync so it is still released on dispose if encoding fails.
            _lastNv12[layerIndex]?.Dispose();
            _lastNv12[layerIndex] = scaled;

            // Consumed just before encoding, so this very frame is encoded as a keyframe.
            if (Interlocked.CompareExchange(ref _pendingKeyframes[layerIndex], 0, 1) == 1)
            {
                encoder.RequestKeyframe();
            }

            // The scaled texture stays owned by the pipeline in _lastNv12.
            await encoder.EncodeAsync(scaled, frame.Timestamp, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The first checks run without the lock to skip layers cheaply; the texture and _disposed are
    /// checked again under the lock, since a frame or dispose may have changed them.
    /// </summary>
    public async Task EmitKeepaliveIfDueAsync(CancellationToken ct)
    {
        if (!_started)
        {
            return;
        }

        for (var i = 0; i < _encoders.Length; i++)
        {
            var encoder = _encoders[i];
            var texture = _lastNv12[i];
            if (encoder is null || texture is null || Volatile.Read(ref _layerActive[i]) == 0)
            {
                continue;
            }

            var gate = _locks[i];
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                texture = _lastNv12[i];
                if (_disposed || texture is null)
                {
                    continue;
                }

                // Stopwatch time, compared below against timestamps stored by the capture path.
                var timestamp = CurrentTimestamp();
                // Applies any pending rate target here too.
                ApplyRates(i, encoder, _targetRates[i]);
                // Skip layers that already encoded a frame within their frame interval.
                if (_lastTimestamps[i] != TimeSpan.MinValue &&
                    timestamp - _lastTimestamps[i] < _frameInterval[i])
                {
                    // For example, with a 33 ms interval and a frame encoded 10 ms ago, the layer
                    // is skipped.
                    continue;
                }

                await encoder.EncodeAsync(texture, timestamp, ct).ConfigureAwait(false);
                _lastTimestamps[i] = timestamp;
                // After a keepalive, captured frames within one interval of it are dropped.
                _nextTimestamps[i] = timestamp + _frameInterval[i];
            }
            finally
            {
                gate.Release();
            }
        }
    }

    /// <summary>
    /// Converts ticks to milliseconds; at a frequency of 10,000,000, 25,000,000 ticks give 2500 ms.
    /// </summary>
    private static TimeSpan CurrentTimestamp() =>
        TimeSpan.FromMilliseconds(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);

    // Forwards changed target rates to the encoder and warns once per layer
    // when runtime rate control is unavailable.
    private void ApplyRates(int layerIndex, IVideoEncoder encoder, NetworkRates rates)
    {
        // Record value equality: equal rates need no encoder call.
        if (_appliedRates[layerIndex] == rates)
        {
            return;
        }

        // After a failure, the rates are still recorded as applied, so they are not tried again
        // until the target changes.
        if (!encoder.TrySetRates(rates.BitrateBps, rates.Framerate) && !_rateControlWarningLogged[layerIndex])
        {
            _rateControlWarningLogged[layerIndex] = true;
            _log.Warning(
                "Encoder runtime bitrate control unavailable layer={Rid}; input cadence remains limited",
                _layers[layerIndex].Rid);
        }

        _appliedRates[layerIndex] = rates;
    }

    /// <summary>
    /// Re-raises with the pipeline as sender and the frame unchanged.
    /// </summary>
    private void OnEncoderFrameEncoded(object? sender, EncodedVideoFrame frame)
    {
        LayerFrameEncoded?.Invoke(this, frame);
    }

    /// <summary>
    /// Every call sets _disposed and returns the same dispose task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_disposeGate)
        {
            _disposed = true;
            return new ValueTask(_disposeTask ??= DisposeCoreAsync());
        }
    }

    /// <summary>
    /// The timer is disposed first so no new ticks start; each layer's lock is then awaited so an
    /// encode already running finishes, and each cleanup step catches its own exception so the
    /// others still run.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        if (_keepaliveTimer is not null)
        {
            try
            {
                await _keepaliveTimer.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Debug(ex, "keepalive 타이머 dispose 중 예외");
            }

            _keepaliveTimer = null;
        }

        for (var i = 0; i < _encoders.Length; i++)
        {
            // Not cancellable: disposal always waits for the lock.
            await _locks[i].WaitAsync().ConfigureAwait(false);
            try
            {
                var encoder = _encoders[i];
                if (encoder is not null)
                {
                    try
                    {
                        encoder.FrameEncoded -= OnEncoderFrameEncoded;
                        await encoder.DisposeAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.Warning(ex, "encoder dispose 중 예외 layer={Rid}", _layers[i].Rid);
                    }
                }

                try
                {
                    var keepaliveTexture = _lastNv12[i];
                    _lastNv12[i] = null;
                    keepaliveTexture?.Dispose();
                }
                catch (Exception ex)
                {
                    _log.Warning(ex, "keepalive 텍스처 dispose 중 예외 layer={Rid}", _layers[i].Rid);
                }

                try
                {
                    _downscalers[i].Dispose();
                }
                catch (Exception ex)
                {
                    _log.Warning(ex, "downscaler dispose 중 예외 layer={Rid}", _layers[i].Rid);
                }
            }
            finally
            {
                _locks[i].Release();
            }
        }
    }

    /// <summary>
    /// Value equality lets ApplyRates compare rates directly.
    /// </summary>
    private sealed record NetworkRates(int BitrateBps, int Framerate);
}
