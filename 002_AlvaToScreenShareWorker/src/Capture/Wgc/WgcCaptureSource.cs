using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Serilog;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace AlvaTo.ScreenShare.Worker.Capture.Wgc;

/// <summary>
/// Windows Graphics Capture 로 주 모니터를 캡처한다. 프레임마다 캡처 표면의 D3D11 텍스처를
/// <see cref="FrameArrived"/> 로 넘기고 (받는 쪽이 Dispose), 타임스탬프는 QPC(Stopwatch) 기준
/// SystemRelativeTime 이다. 프레임 풀은 free-threaded 라 이벤트는 풀의 작업 스레드에서 온다.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class WgcCaptureSource : ICaptureSource
{
    /// <summary>IGraphicsCaptureItemInterop (windows.graphics.capture.interop.h).</summary>
    private static readonly Guid s_captureItemInteropIid = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");

    /// <summary>IDirect3DDxgiInterfaceAccess (windows.graphics.directx.direct3d11.interop.h).</summary>
    private static readonly Guid s_dxgiInterfaceAccessIid = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");

    /// <summary>IGraphicsCaptureItem — the interface CreateForMonitor is asked for.</summary>
    private static readonly Guid s_captureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    private const uint MonitorDefaultToPrimary = 1;

    private readonly D3D11DeviceHolder _device;
    private readonly ILogger _log;
    private readonly object _gate = new();
    private IDirect3DDevice? _winrtDevice;
    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _framePool;
    private GraphicsCaptureSession? _session;
    private bool _disposed;

    /// <inheritdoc />
    public event EventHandler<CapturedFrame>? FrameArrived;

    /// <param name="device">캡처 텍스처를 받을 device.</param>
    /// <param name="logger">로그 기록기.</param>
    public WgcCaptureSource(D3D11DeviceHolder device, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(logger);
        _device = device;
        _log = logger.ForContext<WgcCaptureSource>();
    }

    /// <inheritdoc />
    public int MonitorWidth { get; private set; }

    /// <inheritdoc />
    public int MonitorHeight { get; private set; }

    /// <summary>주 모니터의 캡처 항목과 WinRT device 를 준비하고 모니터 크기를 채운다. 두 번째 호출은 무동작.</summary>
    public Task InitializeAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ct.ThrowIfCancellationRequested();
        if (_item is not null)
        {
            return Task.CompletedTask;
        }

        if (!GraphicsCaptureSession.IsSupported())
        {
            throw new PlatformNotSupportedException("Windows Graphics Capture 미지원");
        }

        _winrtDevice = CreateWinRtDevice(_device.Device);
        _item = CreateItemForPrimaryMonitor();
        MonitorWidth = _item.Size.Width;
        MonitorHeight = _item.Size.Height;
        _log.Information("WGC 캡처 대상 준비 monitor={Width}x{Height} name={Name}", MonitorWidth, MonitorHeight, _item.DisplayName);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken ct)
    {
        await InitializeAsync(ct).ConfigureAwait(false);
        lock (_gate)
        {
            if (_session is not null)
            {
                return;
            }

            _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                _winrtDevice!,
                DirectXPixelFormat.B8G8R8A8UIntNormalized,
                2,
                _item!.Size);
            _framePool.FrameArrived += OnFrameArrived;
            _session = _framePool.CreateCaptureSession(_item);
            _session.StartCapture();
        }
        _log.Information("WGC 캡처 시작");
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        using var frame = sender.TryGetNextFrame();
        if (frame is null)
        {
            return;
        }

        var texture = GetTexture(frame.Surface);
        var handler = FrameArrived;
        if (handler is null)
        {
            texture.Dispose();
            return;
        }

        try
        {
            handler(this, new CapturedFrame(texture, frame.ContentSize.Width, frame.ContentSize.Height, frame.SystemRelativeTime));
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "WGC FrameArrived 핸들러 예외");
        }
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            if (_framePool is not null)
            {
                _framePool.FrameArrived -= OnFrameArrived;
            }
            _session?.Dispose();
            _session = null;
            _framePool?.Dispose();
            _framePool = null;
        }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        _winrtDevice?.Dispose();
        _winrtDevice = null;
        _item = null;
    }

    /// <summary>DXGI device 를 감싼 WinRT IDirect3DDevice.</summary>
    private static IDirect3DDevice CreateWinRtDevice(ID3D11Device device)
    {
        using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out var inspectable));
        try
        {
            return MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
        }
        finally
        {
            Marshal.Release(inspectable);
        }
    }

    /// <summary>IGraphicsCaptureItemInterop.CreateForMonitor(주 모니터).</summary>
    private static unsafe GraphicsCaptureItem CreateItemForPrimaryMonitor()
    {
        var monitor = MonitorFromWindow(GetDesktopWindow(), MonitorDefaultToPrimary);
        using var factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
        var interopIid = s_captureItemInteropIid;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(factory.ThisPtr, in interopIid, out var interop));
        try
        {
            // vtable: IUnknown (0-2), CreateForWindow (3), CreateForMonitor (4).
            var createForMonitor = (delegate* unmanaged[Stdcall]<IntPtr, IntPtr, Guid*, IntPtr*, int>)(*(IntPtr**)interop)[4];
            var itemIid = s_captureItemIid;
            IntPtr itemPtr;
            Marshal.ThrowExceptionForHR(createForMonitor(interop, monitor, &itemIid, &itemPtr));
            try
            {
                return GraphicsCaptureItem.FromAbi(itemPtr);
            }
            finally
            {
                Marshal.Release(itemPtr);
            }
        }
        finally
        {
            Marshal.Release(interop);
        }
    }

    /// <summary>캡처 표면의 D3D11 텍스처 (참조 하나를 얹어 돌려준다).</summary>
    private static unsafe ID3D11Texture2D GetTexture(IDirect3DSurface surface)
    {
        var surfacePtr = MarshalInterface<IDirect3DSurface>.FromManaged(surface);
        try
        {
            var accessIid = s_dxgiInterfaceAccessIid;
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(surfacePtr, in accessIid, out var access));
            try
            {
                // vtable: IUnknown (0-2), GetInterface (3).
                var getInterface = (delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, int>)(*(IntPtr**)access)[3];
                var textureIid = typeof(ID3D11Texture2D).GUID;
                IntPtr texture;
                Marshal.ThrowExceptionForHR(getInterface(access, &textureIid, &texture));
                return new ID3D11Texture2D(texture);
            }
            finally
            {
                Marshal.Release(access);
            }
        }
        finally
        {
            Marshal.Release(surfacePtr);
        }
    }

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern IntPtr GetDesktopWindow();

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
}
