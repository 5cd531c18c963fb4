using System.Diagnostics;
using System.Runtime.Versioning;
using AlvaTo.ScreenShare.Worker.Capture;
using AlvaTo.ScreenShare.Worker.Ipc;
using Serilog;
using Vortice.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace AlvaTo.ScreenShare.Worker.Snapshot;

/// <summary>
/// 화면 스냅샷 폴백 — 캡처 프레임을 일정 간격으로 JPEG 으로 줄여 base64 로
/// <c>send-binary-frame</c> ({frameBase64}) 에 실어 보낸다 (Service 가 SFU 로 바이너리 릴레이).
/// 화면이 선택(pin)되어 실제 영상이 흐르는 동안에는 보내지 않는다. 텍스처 복사는 캡처 스레드에서,
/// 인코딩과 전송은 백그라운드에서 하며 한 번에 하나만 진행한다.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class Base64SnapshotPublisher : IDisposable
{
    /// <summary>스냅샷 간격.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    /// <summary>스냅샷 최대 폭 — 넓은 화면은 정수 배로 솎아 이 폭 이하로 만든다.</summary>
    private const int MaxWidth = 640;

    private const string Method = "send-binary-frame";

    private readonly ID3D11Device _device;
    private readonly string _roomId;
    private readonly string _peerId;
    private readonly ISignalingTransport _signaling;
    private readonly ILogger _log;
    private long _lastAt = long.MinValue;
    private int _inFlight;
    private volatile bool _selected;
    private volatile bool _disposed;

    /// <param name="device">캡처 텍스처의 device.</param>
    /// <param name="roomId">방 id.</param>
    /// <param name="peerId">송출 peer id.</param>
    /// <param name="signaling">Service 로 가는 통로.</param>
    /// <param name="logger">로그 기록기.</param>
    public Base64SnapshotPublisher(ID3D11Device device, string roomId, string peerId, ISignalingTransport signaling, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(signaling);
        ArgumentNullException.ThrowIfNull(logger);
        _device = device;
        _roomId = roomId;
        _peerId = peerId;
        _signaling = signaling;
        _log = logger.ForContext<Base64SnapshotPublisher>();
    }

    /// <summary>화면이 선택(pin)되었는지 — 선택된 동안은 스냅샷을 보내지 않는다.</summary>
    public void SetSelected(bool selected)
    {
        _selected = selected;
    }

    /// <summary>
    /// 캡처 프레임 하나를 본다. 간격이 지났고 진행 중인 전송이 없으면 픽셀을 복사해 보낸다.
    /// 텍스처는 빌려 쓰기만 하고 해제하지 않는다.
    /// </summary>
    public void OnFrame(CapturedFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (_disposed || _selected)
        {
            return;
        }

        var now = Stopwatch.GetTimestamp();
        var last = Interlocked.Read(ref _lastAt);
        if (last != long.MinValue && Stopwatch.GetElapsedTime(last, now) < Interval)
        {
            return;
        }
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
        {
            return;
        }

        try
        {
            Interlocked.Exchange(ref _lastAt, now);
            var (pixels, width, height) = CopyPixels(frame.Texture);
            _ = Task.Run(() => PublishAsync(pixels, width, height));
        }
        catch (Exception ex)
        {
            Volatile.Write(ref _inFlight, 0);
            _log.Debug(ex, "snapshot 복사 실패");
        }
    }

    /// <summary>BGRA 텍스처를 staging 으로 복사해 정수 배로 솎은 BGRA 바이트를 만든다.</summary>
    private (byte[] Pixels, int Width, int Height) CopyPixels(ID3D11Texture2D texture)
    {
        var desc = texture.Description;
        desc.Usage = ResourceUsage.Staging;
        desc.BindFlags = BindFlags.None;
        desc.CPUAccessFlags = CpuAccessFlags.Read;
        desc.MiscFlags = ResourceOptionFlags.None;
        desc.MipLevels = 1;
        desc.ArraySize = 1;
        using var staging = _device.CreateTexture2D(desc);
        var context = _device.ImmediateContext;
        context.CopyResource(staging, texture);

        var step = Math.Max(1, (int)Math.Ceiling(desc.Width / (double)MaxWidth));
        var width = (int)desc.Width / step;
        var height = (int)desc.Height / step;
        var pixels = new byte[width * height * 4];
        context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None, out var mapped).CheckError();
        try
        {
            unsafe
            {
                var src = (byte*)mapped.DataPointer;
                for (var y = 0; y < height; y++)
                {
                    var row = src + (long)y * step * mapped.RowPitch;
                    for (var x = 0; x < width; x++)
                    {
                        var s = row + (long)x * step * 4;
                        var d = (y * width + x) * 4;
                        pixels[d] = s[0];
                        pixels[d + 1] = s[1];
                        pixels[d + 2] = s[2];
                        pixels[d + 3] = 255;
                    }
                }
            }
        }
        finally
        {
            context.Unmap(staging, 0);
        }
        return (pixels, width, height);
    }

    private async Task PublishAsync(byte[] pixels, int width, int height)
    {
        try
        {
            var jpeg = await EncodeJpegAsync(pixels, width, height).ConfigureAwait(false);
            if (_disposed || _selected)
            {
                return;
            }
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await _signaling.SendAsync(
                Method,
                new { roomId = _roomId, peerId = _peerId, frameBase64 = Convert.ToBase64String(jpeg) },
                cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "snapshot 전송 실패 room={Room}", _roomId);
        }
        finally
        {
            Volatile.Write(ref _inFlight, 0);
        }
    }

    private static async Task<byte[]> EncodeJpegAsync(byte[] bgra, int width, int height)
    {
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)width, (uint)height, 96, 96, bgra);
        await encoder.FlushAsync();
        var bytes = new byte[stream.Size];
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _disposed = true;
    }
}
