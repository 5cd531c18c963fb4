using System.Runtime.InteropServices;
using AlvaTo.WebRTC.Interop;
using Microsoft.Win32.SafeHandles;

namespace AlvaTo.WebRTC;

/// <summary>
/// 공유 PeerConnectionFactory 핸들. Dispose가 안전하게 해제를 보장한다(SafeHandle).
/// </summary>
public sealed class WebRtcFactory : IDisposable
{
    private readonly FactoryHandle _handle;
    private readonly NativeMethods.FpEncoderControlCb _encoderControlCb;
    private GCHandle _selfHandle;
    private bool _encoderControlRegistered;

    /// <summary>
    /// 브라우저 peer의 per-rid encoder 파라미터 요청을 받는다.
    /// rid별 목표 비트레이트/프레임레이트와 키프레임 요청을 네이티브가 여기로 올린다.
    ///
    /// 리스너는 이 역호출을 네이티브 콜백 스레드에서 받으므로, 오래 걸리는 작업은
    /// 이 자리에서 기다리지 말고 별도 워커로 넘겨야 한다.
    /// 핸들러 예외는 전파하지 않고(네이티브 콜스택이 .NET 예외를 밟지 않게) 삼킨다.
    /// </summary>
    public event Action<EncoderControlRequest>? EncoderControlRequested;

    /// <summary>인코더 제어 역호출이 네이티브에 등록되었는지(구버전 dll에선 false).</summary>
    public bool IsEncoderControlRegistered => _encoderControlRegistered;

    /// <summary>브라우저 peer의 per-rid 인코더 파라미터 요청.</summary>
    public readonly record struct EncoderControlRequest(
        string Rid,
        bool RequestKeyframe,
        int TargetBitrateBps,
        int TargetFramerate);

    private WebRtcFactory(FactoryHandle handle)
    {
        _handle = handle;
        // The delegate is kept in a field so the GC cannot collect it while native code still
        // holds its function pointer.
        _encoderControlCb = OnEncoderControl;
        // A normal GCHandle lets native code hand back an opaque pointer that is resolved to this
        // instance in OnEncoderControl.
        _selfHandle = GCHandle.Alloc(this);

        var fp = Marshal.GetFunctionPointerForDelegate(_encoderControlCb);
        try
        {
            var status = NativeMethods.fp_factory_set_encoder_control_callback(
                NativeHandle, fp, GCHandle.ToIntPtr(_selfHandle));
            if (status != 0)
            {
                // On failure the GCHandle is freed here, because the exception stops construction
                // and Dispose will never run to free it.
                _selfHandle.Free();
                throw new WebRtcNativeException(
                    $"fp_factory_set_encoder_control_callback 실패 (status={status})", status);
            }
            _encoderControlRegistered = true;
        }
        catch (EntryPointNotFoundException)
        {
            // 구버전 네이티브 dll: 역호출 미지원.
            _selfHandle.Free();
        }
    }

    private static void OnEncoderControl(nint userData, nint ridUtf8, nint requestPtr)
    {
        // Native code may pass zero pointers; these are ignored rather than dereferenced.
        if (userData == 0 || requestPtr == 0)
        {
            return;
        }

        // Target is null once the GCHandle's object is gone, so late callbacks return quietly.
        var self = GCHandle.FromIntPtr(userData).Target as WebRtcFactory;
        if (self is null)
        {
            return;
        }

        // The struct is copied out right away, so the handler never reads native memory after the
        // callback returns.
        var req = Marshal.PtrToStructure<NativeMethods.FpEncoderRequest>(requestPtr);
        try
        {
            self.EncoderControlRequested?.Invoke(new EncoderControlRequest(
                Rid: Marshal.PtrToStringUTF8(ridUtf8) ?? string.Empty,
                RequestKeyframe: req.RequestKeyframe != 0,
                TargetBitrateBps: req.TargetBitrateBps,
                TargetFramerate: req.TargetFramerate));
        }
        catch
        {
            // 핸들러 예외는 네이티브 콜스택으로 전파되면 안 된다 — 삼킨다.
        }
    }

    /// <summary>팩토리를 생성한다.</summary>
    public static WebRtcFactory Create()
    {
        var status = NativeMethods.fp_factory_create(out var raw);
        if (status != 0 || raw == 0)
        {
            throw new WebRtcNativeException($"fp_factory_create 실패 (status={status})", status);
        }
        var handle = new FactoryHandle();
        handle.SetHandleFromNative(raw);
        return new WebRtcFactory(handle);
    }

    internal nint NativeHandle => _handle.DangerousGetHandle();

    /// <summary>
    /// 시멀캐스트 레이어 설정. 배열 순서가 simulcast index 순서다.
    /// </summary>
    public unsafe void SetSimulcastLayers((string Rid, int Width, int Height)[] layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        if (layers.Length == 0)
        {
            return;
        }

        // rid UTF-8 바이트 핀 + 네이티브 레이어 배열 핀/전송 후 즉시 해제.
        var ridBytes = new byte[layers.Length][];
        var natives = new NativeMethods.FpFactoryLayer[layers.Length];
        var pinned = new GCHandle[layers.Length];
        try
        {
            for (var i = 0; i < layers.Length; i++)
            {
                ridBytes[i] = System.Text.Encoding.UTF8.GetBytes(layers[i].Rid + "\0");
                pinned[i] = GCHandle.Alloc(ridBytes[i], GCHandleType.Pinned);
                natives[i].RidUtf8 = pinned[i].AddrOfPinnedObject();
                natives[i].Width = layers[i].Width;
                natives[i].Height = layers[i].Height;
            }

            // Pinning the struct array passes one contiguous block of layers.Length entries, in
            // simulcast index order.
            fixed (NativeMethods.FpFactoryLayer* ptr = natives)
            {
                int status;
                try
                {
                    status = NativeMethods.fp_factory_set_simulcast_layers(
                        NativeHandle, (nint)ptr, layers.Length);
                }
                catch (EntryPointNotFoundException)
                {
                    // 구버전 네이티브 dll: 시멀캐스트 미지원.
                    return;
                }
                if (status != 0)
                {
                    throw new WebRtcNativeException(
                        $"fp_factory_set_simulcast_layers 실패 (status={status})", status);
                }
            }
        }
        finally
        {
            foreach (var gcHandle in pinned)
            {
                // If encoding or allocation throws partway, later slots were never allocated, so
                // only allocated handles are freed.
                if (gcHandle.IsAllocated)
                {
                    gcHandle.Free();
                }
            }
        }
    }

    public void Dispose()
    {
        if (_encoderControlRegistered && !_handle.IsInvalid)
        {
            // 네이티브 등록을 먼저 해제한 뒤 GCHandle을 푼다.
            NativeMethods.fp_factory_set_encoder_control_callback(NativeHandle, 0, 0);
            _encoderControlRegistered = false;
        }

        if (_selfHandle.IsAllocated)
        {
            _selfHandle.Free();
        }
        // The native factory is released last, after its callback is cleared.
        _handle.Dispose();
    }
}
