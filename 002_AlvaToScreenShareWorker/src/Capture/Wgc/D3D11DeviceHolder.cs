using System.Runtime.Versioning;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace AlvaTo.ScreenShare.Worker.Capture.Wgc;

/// <summary>
/// 하드웨어 D3D11 device 하나 — BGRA(캡처)와 video(다운스케일/인코더) 지원으로 만들고, 캡처·인코더·스냅샷
/// 스레드가 같은 immediate context 를 쓰므로 multithread 보호를 켠다.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class D3D11DeviceHolder : IDisposable
{
    private static readonly FeatureLevel[] s_featureLevels =
    [
        FeatureLevel.Level_11_1,
        FeatureLevel.Level_11_0,
    ];

    /// <summary>공유 device.</summary>
    public ID3D11Device Device { get; }

    /// <summary>기본 어댑터에 device 를 만든다. 만들 수 없으면 예외.</summary>
    public D3D11DeviceHolder()
    {
        D3D11.D3D11CreateDevice(
            null,
            DriverType.Hardware,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            s_featureLevels,
            out ID3D11Device? device).CheckError();
        Device = device!;
        using var multithread = Device.QueryInterfaceOrNull<ID3D11Multithread>();
        multithread?.SetMultithreadProtected(true);
    }

    /// <inheritdoc />
    public void Dispose() => Device.Dispose();
}
