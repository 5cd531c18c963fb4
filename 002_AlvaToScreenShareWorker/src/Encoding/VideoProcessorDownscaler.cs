using System.Runtime.Versioning;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace AlvaTo.ScreenShare.Worker.Encoding;

/// <summary>
/// D3D11 video processor 로 캡처 텍스처(BGRA)를 layer 크기의 NV12 텍스처로 줄인다 (GPU 에서 크기 변환과
/// 색 공간 변환을 한 번에). <see cref="Configure"/> 전에는 아무것도 만들지 않는다.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class VideoProcessorDownscaler : IDisposable
{
    private readonly ID3D11Device _device;
    private ID3D11VideoDevice? _videoDevice;
    private ID3D11VideoContext? _videoContext;
    private ID3D11VideoProcessorEnumerator? _enumerator;
    private ID3D11VideoProcessor? _processor;
    private int _targetWidth;
    private int _targetHeight;

    /// <param name="device">출력 텍스처를 만들 device (video 지원).</param>
    public VideoProcessorDownscaler(ID3D11Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
    }

    /// <summary>원본과 목표 크기로 video processor 를 (다시) 만든다.</summary>
    public void Configure(int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
    {
        // Any earlier objects are released first, so calling Configure again with new sizes
        // replaces them.
        ReleaseProcessor();
        // These references are disposed by ReleaseProcessor; _device itself is never disposed
        // here.
        _videoDevice = _device.QueryInterface<ID3D11VideoDevice>();
        _videoContext = _device.ImmediateContext.QueryInterface<ID3D11VideoContext>();
        var content = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputWidth = (uint)sourceWidth,
            InputHeight = (uint)sourceHeight,
            OutputWidth = (uint)targetWidth,
            OutputHeight = (uint)targetHeight,
            Usage = VideoUsage.PlaybackNormal,
        };
        _enumerator = _videoDevice.CreateVideoProcessorEnumerator(content);
        // Index 0 selects the enumerator's first rate conversion capability.
        _processor = _videoDevice.CreateVideoProcessor(_enumerator, 0);
        _targetWidth = targetWidth;
        _targetHeight = targetHeight;
    }

    /// <summary>
    /// 한 프레임을 줄여 새 NV12 텍스처로 돌려준다 (호출자 소유). 아직 구성되지 않았으면 null.
    /// </summary>
    public ID3D11Texture2D? Downscale(ID3D11Texture2D source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (_videoDevice is null || _videoContext is null || _enumerator is null || _processor is null)
        {
            return null;
        }

        // A new texture on every call, owned and disposed by the caller. A video processor output
        // view needs the RenderTarget binding.
        var output = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)_targetWidth,
            Height = (uint)_targetHeight,
            Format = Format.NV12,
            ArraySize = 1,
            MipLevels = 1,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None,
        });
        try
        {
            using var inputView = _videoDevice.CreateVideoProcessorInputView(
                source,
                _enumerator,
                new VideoProcessorInputViewDescription { ViewDimension = VideoProcessorInputViewDimension.Texture2D });
            using var outputView = _videoDevice.CreateVideoProcessorOutputView(
                output,
                _enumerator,
                new VideoProcessorOutputViewDescription { ViewDimension = VideoProcessorOutputViewDimension.Texture2D });
            var stream = new VideoProcessorStream { Enable = true, InputSurface = inputView };
            // A single enabled stream into output frame 0. CheckError throws on a failing HRESULT,
            // and the catch then disposes output.
            _videoContext.VideoProcessorBlt(_processor, outputView, 0, 1, [stream]).CheckError();
            return output;
        }
        catch
        {
            // Output is disposed only on failure; on success it passes to the caller.
            output.Dispose();
            throw;
        }
    }

    private void ReleaseProcessor()
    {
        // Released in reverse order of creation: processor, enumerator, then the two interfaces.
        _processor?.Dispose();
        _processor = null;
        _enumerator?.Dispose();
        _enumerator = null;
        _videoContext?.Dispose();
        _videoContext = null;
        _videoDevice?.Dispose();
        _videoDevice = null;
    }

    /// <inheritdoc />
    public void Dispose() => ReleaseProcessor();
}
