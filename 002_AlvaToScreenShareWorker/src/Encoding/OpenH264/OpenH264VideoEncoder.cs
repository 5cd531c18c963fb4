using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Serilog;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace AlvaTo.ScreenShare.Worker.Encoding.OpenH264;

/// <summary>
/// Cisco OpenH264 (native <c>openh264</c> library) 소프트웨어 인코더. NV12 GPU 텍스처를 staging 으로
/// 내려 I420 으로 풀어 넣고, Annex B 출력(시작 코드 포함)을 <see cref="FrameEncoded"/> 로 낸다.
/// 화면 콘텐츠 실시간 모드 + 비트레이트 제어, IDR 간격은 layer 의 keyframe 간격.
/// 라이브러리가 없으면 <see cref="StartAsync"/> 가 <see cref="DllNotFoundException"/> 으로 실패한다
/// (factory 가 MFT 로 폴백).
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class OpenH264VideoEncoder : IVideoEncoder
{
    /// <summary>
    /// The first call into the library is WelsCreateSVCEncoder in StartAsync, so a missing library
    /// fails there.
    /// </summary>
    private const string Library = "openh264";

    // ISVCEncoder vtable (codec_api.h): Initialize 0, InitializeExt 1, GetDefaultParams 2,
    // Uninitialize 3, EncodeFrame 4, EncodeParameterSets 5, ForceIntraFrame 6, SetOption 7.
    private const int SlotInitialize = 0;
    private const int SlotUninitialize = 3;
    private const int SlotEncodeFrame = 4;
    private const int SlotForceIntraFrame = 6;
    private const int SlotSetOption = 7;

    /// <summary>
    /// Native enum values passed as raw ints; they must equal the library's own values.
    /// </summary>
    private const int ScreenContentRealTime = 1; // EUsageType
    private const int RcBitrateMode = 1;         // RC_MODES
    private const int VideoFormatI420 = 23;      // EVideoFormatType
    private const int FrameTypeIdr = 1;          // EVideoFrameType
    private const int FrameTypeSkip = 4;
    private const int OptionIdrInterval = 1;     // ENCODER_OPTION
    private const int OptionFrameRate = 4;
    private const int OptionBitrate = 5;
    private const int SpatialLayerAll = 4;       // LAYER_NUM
    /// <summary>
    /// Size of the layer array inside the native frame info buffer that EncodeAsync builds.
    /// </summary>
    private const int MaxLayerNumOfFrame = 128;

    private readonly ID3D11Device _device;
    private readonly SimulcastLayerSpec _layer;
    private readonly ILogger _log;
    private readonly object _encodeGate = new();
    private IntPtr _encoder;
    private ID3D11Texture2D? _staging;
    private byte[]? _i420;
    /// <summary>
    /// 1 while a keyframe request waits for the next frame; RequestKeyframe sets it without taking
    /// the lock.
    /// </summary>
    private int _forceKeyframe;

    /// <inheritdoc />
    public event EventHandler<EncodedVideoFrame>? FrameEncoded;

    /// <param name="device">입력 텍스처의 device.</param>
    /// <param name="layer">인코딩할 layer (크기/fps/비트레이트).</param>
    /// <param name="logger">로그 기록기.</param>
    public OpenH264VideoEncoder(ID3D11Device device, SimulcastLayerSpec layer, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(logger);
        _device = device;
        _layer = layer;
        _log = logger.ForContext<OpenH264VideoEncoder>();
    }

    /// <inheritdoc />
    public SimulcastLayerSpec Layer => _layer;

    /// <summary>
    /// Field order and types must match the native struct exactly, since the library reads it
    /// through a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SEncParamBase
    {
        public int UsageType;
        public int PicWidth;
        public int PicHeight;
        public int TargetBitrate;
        public int RcMode;
        public float MaxFrameRate;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct SSourcePicture
    {
        public int ColorFormat;
        /// <summary>
        /// A fixed buffer keeps the four strides inline in the struct rather than behind a pointer.
        /// </summary>
        public fixed int Stride[4];
        public IntPtr Data0;
        public IntPtr Data1;
        public IntPtr Data2;
        public IntPtr Data3;
        public int PicWidth;
        public int PicHeight;
        public long TimeStamp;
    }

    /// <summary>
    /// Read from native memory with PtrToStructure. Sequential layout pads the byte fields to int
    /// and pointer alignment; on 64-bit this gives 40 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SLayerBSInfo
    {
        public byte TemporalId;
        public byte SpatialId;
        public byte QualityId;
        public int FrameType;
        public byte LayerType;
        public int SubSeqId;
        public int NalCount;
        public IntPtr NalLengthInByte;
        public IntPtr BsBuf;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SBitrateInfo
    {
        public int Layer;
        public int Bitrate;
    }

    /// <inheritdoc />
    public unsafe Task StartAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_encodeGate)
        {
            // Starting an encoder that is already running does nothing.
            if (_encoder != IntPtr.Zero)
            {
                return Task.CompletedTask;
            }

            // _encoder is set before Initialize so the catch can hand it to ReleaseEncoder.
            Check(WelsCreateSVCEncoder(out var encoder), "WelsCreateSVCEncoder");
            _encoder = encoder;
            try
            {
                var param = new SEncParamBase
                {
                    UsageType = ScreenContentRealTime,
                    PicWidth = _layer.TargetWidth,
                    PicHeight = _layer.TargetHeight,
                    TargetBitrate = _layer.MaxBitrateBps,
                    RcMode = RcBitrateMode,
                    MaxFrameRate = Math.Max(1, _layer.Fps),
                };
                Check(((delegate* unmanaged[Cdecl]<IntPtr, SEncParamBase*, int>)Slot(SlotInitialize))(_encoder, &param), "Initialize");
                // A keyframe interval of 0 or below is raised to 1 frame.
                var idrInterval = Math.Max(1, _layer.KeyframeIntervalFrames);
                Check(((delegate* unmanaged[Cdecl]<IntPtr, int, void*, int>)Slot(SlotSetOption))(_encoder, OptionIdrInterval, &idrInterval), "SetOption(IDR)");
            }
            catch
            {
                // A failed start leaves _encoder zero, so a later StartAsync can try again.
                ReleaseEncoder();
                throw;
            }
        }

        _log.Information(
            "OpenH264 encoder 준비 layer={Rid} size={W}x{H} fps={Fps} bitrate={Bitrate}",
            _layer.Rid, _layer.TargetWidth, _layer.TargetHeight, _layer.Fps, _layer.MaxBitrateBps);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public unsafe Task EncodeAsync(ID3D11Texture2D sourceTexture, TimeSpan timestamp, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sourceTexture);
        ct.ThrowIfCancellationRequested();

        EncodedVideoFrame? encoded;
        lock (_encodeGate)
        {
            if (_encoder == IntPtr.Zero)
            {
                throw new InvalidOperationException("EncodeAsync 는 StartAsync 성공 후에만 호출 가능");
            }

            var width = _layer.TargetWidth;
            var height = _layer.TargetHeight;
            // CopyResource needs a source matching the staging texture, so the source must already
            // be NV12 at the layer size.
            var i420 = ReadI420(sourceTexture, width, height);
            // Exchange clears the request atomically; a request made after this point is kept for
            // the next frame.
            if (Interlocked.Exchange(ref _forceKeyframe, 0) == 1)
            {
                ((delegate* unmanaged[Cdecl]<IntPtr, byte, int>)Slot(SlotForceIntraFrame))(_encoder, 1);
            }

            // Layout of the info buffer: the int layer count padded to pointer size, then the
            // layer array, then the frame type. On 64-bit, 8 + 128 × 40 puts the frame type at
            // 5128.
            var layerSize = Marshal.SizeOf<SLayerBSInfo>();
            var layersOffset = IntPtr.Size;
            var frameTypeOffset = layersOffset + (MaxLayerNumOfFrame * layerSize);
            // Zeroed so a count or frame type the encoder leaves unwritten reads as 0.
            var info = (byte*)NativeMemory.AllocZeroed((nuint)(frameTypeOffset + 16));
            try
            {
                // Y takes width × height bytes and U and V a quarter of that each. At 1280×720, U
                // starts at 921,600 and V at 1,152,000.
                fixed (byte* data = i420)
                {
                    var picture = new SSourcePicture
                    {
                        ColorFormat = VideoFormatI420,
                        Data0 = (IntPtr)data,
                        Data1 = (IntPtr)(data + (width * height)),
                        Data2 = (IntPtr)(data + (width * height) + (width * height / 4)),
                        PicWidth = width,
                        PicHeight = height,
                        TimeStamp = (long)timestamp.TotalMilliseconds,
                    };
                    // Chroma strides are half the width because ReadI420 packs its planes with no
                    // row padding.
                    picture.Stride[0] = width;
                    picture.Stride[1] = width / 2;
                    picture.Stride[2] = width / 2;
                    Check(((delegate* unmanaged[Cdecl]<IntPtr, SSourcePicture*, void*, int>)Slot(SlotEncodeFrame))(_encoder, &picture, info), "EncodeFrame");
                }

                // CollectOutput copies the bitstream into managed memory before info is freed; the
                // BsBuf pointers are only read inside the lock.
                encoded = CollectOutput(info, layersOffset, layerSize, *(int*)(info + frameTypeOffset), timestamp);
            }
            finally
            {
                NativeMemory.Free(info);
            }
        }

        if (encoded is not null)
        {
            // Raised outside the lock, so handlers never run while _encodeGate is held.
            FrameEncoded?.Invoke(this, encoded);
        }
        return Task.CompletedTask;
    }

    /// <summary>모든 layer 의 NAL 바이트를 이어 붙인 프레임. skip 프레임이면 null.</summary>
    private unsafe EncodedVideoFrame? CollectOutput(byte* info, int layersOffset, int layerSize, int frameType, TimeSpan timestamp)
    {
        if (frameType == FrameTypeSkip)
        {
            return null;
        }

        var layerCount = *(int*)info;
        using var output = new MemoryStream();
        for (var i = 0; i < layerCount; i++)
        {
            var layer = Marshal.PtrToStructure<SLayerBSInfo>((IntPtr)(info + layersOffset + (i * layerSize)));
            var length = 0;
            // A layer's NAL units sit back to back in BsBuf, so their summed lengths give one
            // contiguous span.
            for (var n = 0; n < layer.NalCount; n++)
            {
                length += ((int*)layer.NalLengthInByte)[n];
            }
            output.Write(new ReadOnlySpan<byte>((void*)layer.BsBuf, length));
        }

        // A frame with no layers or no NAL bytes is dropped like a skip frame.
        if (output.Length == 0)
        {
            return null;
        }
        return new EncodedVideoFrame(
            NalUnits: output.ToArray(),
            Timestamp: timestamp,
            IsKeyFrame: frameType == FrameTypeIdr,
            Rid: _layer.Rid,
            Width: _layer.TargetWidth,
            Height: _layer.TargetHeight);
    }

    /// <summary>NV12 텍스처를 staging 으로 복사해 I420 (Y, U, V 평면) 바이트로 푼다.</summary>
    private unsafe byte[] ReadI420(ID3D11Texture2D source, int width, int height)
    {
        // Created on first use at the layer size and reused afterwards. ReleaseEncoder drops the
        // staging texture but keeps _i420.
        _staging ??= _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            Format = Format.NV12,
            ArraySize = 1,
            MipLevels = 1,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None,
        });
        // 1.5 bytes per pixel: 1280×720 gives 1,382,400.
        _i420 ??= new byte[width * height * 3 / 2];

        var context = _device.ImmediateContext;
        context.CopyResource(_staging, source);
        context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None, out var mapped).CheckError();
        try
        {
            // RowPitch can be wider than width, so each row is copied on its own instead of as one
            // block.
            var pitch = (int)mapped.RowPitch;
            var src = (byte*)mapped.DataPointer;
            var uOffset = width * height;
            var vOffset = uOffset + (width * height / 4);
            for (var y = 0; y < height; y++)
            {
                new ReadOnlySpan<byte>(src + (y * pitch), width).CopyTo(_i420.AsSpan(y * width, width));
            }
            // The interleaved UV plane starts pitch × height bytes in and has height / 2 rows.
            var uv = src + (pitch * height);
            for (var y = 0; y < height / 2; y++)
            {
                var row = uv + (y * pitch);
                for (var x = 0; x < width / 2; x++)
                {
                    // Even bytes of each interleaved row are U and odd bytes are V.
                    _i420[uOffset + (y * (width / 2)) + x] = row[x * 2];
                    _i420[vOffset + (y * (width / 2)) + x] = row[(x * 2) + 1];
                }
            }
        }
        finally
        {
            context.Unmap(_staging, 0);
        }
        // The same array is returned on every call, so the next frame overwrites its contents.
        return _i420;
    }

    /// <inheritdoc />
    public void RequestKeyframe()
    {
        // Only sets the flag. The next EncodeAsync forces the IDR under the lock, so any thread
        // can call this without waiting.
        Interlocked.Exchange(ref _forceKeyframe, 1);
    }

    /// <inheritdoc />
    public unsafe bool TrySetRates(int bitrateBps, int framerate)
    {
        lock (_encodeGate)
        {
            if (_encoder == IntPtr.Zero)
            {
                return false;
            }

            var setOption = (delegate* unmanaged[Cdecl]<IntPtr, int, void*, int>)Slot(SlotSetOption);
            var bitrate = new SBitrateInfo { Layer = SpatialLayerAll, Bitrate = bitrateBps };
            // The frame rate is passed as a float and is at least 1.
            float fps = Math.Max(1, framerate);
            // && stops at the first failure, so a rejected bitrate leaves the frame rate
            // unchanged.
            return setOption(_encoder, OptionBitrate, &bitrate) == 0
                && setOption(_encoder, OptionFrameRate, &fps) == 0;
        }
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken ct)
    {
        lock (_encodeGate)
        {
            // Taking the lock makes a running EncodeAsync finish before the encoder is destroyed.
            ReleaseEncoder();
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // After disposal, StartAsync would create a fresh encoder.
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
    }

    private unsafe void ReleaseEncoder()
    {
        if (_encoder != IntPtr.Zero)
        {
            ((delegate* unmanaged[Cdecl]<IntPtr, int>)Slot(SlotUninitialize))(_encoder);
            // _encoder is zeroed afterwards so EncodeAsync and TrySetRates see a stopped encoder.
            WelsDestroySVCEncoder(_encoder);
            _encoder = IntPtr.Zero;
        }
        _staging?.Dispose();
        _staging = null;
    }

    /// <summary>ISVCEncoder 는 vtable 포인터를 가리키는 포인터다.</summary>
    private unsafe IntPtr Slot(int index) => (*(IntPtr**)_encoder)[index];

    /// <summary>
    /// Any nonzero native result becomes an exception.
    /// </summary>
    private static void Check(int result, string call)
    {
        if (result != 0)
        {
            throw new InvalidOperationException($"OpenH264 {call} 실패 (result={result})");
        }
    }

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int WelsCreateSVCEncoder(out IntPtr encoder);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void WelsDestroySVCEncoder(IntPtr encoder);
}
