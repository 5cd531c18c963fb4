using System.Runtime.InteropServices;

using AlvaTo.WebRTC.Interop;

using Microsoft.Win32.SafeHandles;

using static AlvaTo.WebRTC.Interop.NativeMethods;

namespace AlvaTo.WebRTC;

/// <summary>
/// SFU mediasoup sender 의 native 측 send Transport 래퍼.
///
/// 호출 흐름:
/// <list type="number">
///   <item><c>Create(device, transportId, iceParamsJson, iceCandJson, dtlsJson)</c> — native send transport 를
///         생성한다.</item>
///   <item>native 가 connect 시 <see cref="OnConnectRequested"/> 콜백 fire — C# 이 token 과
///         DTLS parameters JSON 을 받아 서버로 송신.</item>
///   <item>서버 응답 후 <see cref="ConnectComplete"/> 호출 → native transport 진행.</item>
///   <item><see cref="Produce"/> 으로 track 의 producer 동적 생성 (mediasoup produce 흐름).</item>
/// </list>
/// </summary>
public sealed class WebRtcSendTransport : IDisposable
{
    private readonly TransportHandle _handle;
    private readonly FpTransportOnConnectCb _connectCb;
    private readonly FpTransportOnProduceCb _produceCb;
    private readonly FpTransportOnStateCb _stateCb;
    /// <summary>
    /// Normal handle to this instance, but it is never handed to native code (userData is 0);
    /// callbacks find the instance through the captured self instead.
    /// </summary>
    private GCHandle _cbPin;

    /// <summary>
    /// native 의 connect 콜백이 fire 될 때. token 을 ConnectComplete 시 그대로 echo 한다.
    /// 두 번째 인자는 DTLS parameters JSON.
    /// </summary>
    public event Action<long, string>? OnConnectRequested;

    /// <summary>producer descriptor 콜백 — kind/rtpParams/appData (3 string). token 을 ProduceComplete 에 echo.</summary>
    public event Action<long, string, string, string>? OnProduceRequested;

    /// <summary>connection state 변경 콜백 — new/connecting/connected/disconnected/...</summary>
    public event Action<string>? OnConnectionStateChanged;

    private WebRtcSendTransport(TransportHandle h, FpTransportOnConnectCb c, FpTransportOnProduceCb p, FpTransportOnStateCb s)
    {
        _handle = h;
        _connectCb = c;
        _produceCb = p;
        _stateCb = s;
        _cbPin = GCHandle.Alloc(this, GCHandleType.Normal);
    }

    /// <summary>
    /// send transport 를 생성한다. ICE / DTLS parameters 는 서버에서 받은 JSON 을 그대로 전달한다.
    /// </summary>
    public static WebRtcSendTransport Create(
        WebRtcDevice device,
        string transportId,
        string iceParametersJson,
        string iceCandidatesJson,
        string dtlsParametersJson)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentException.ThrowIfNullOrWhiteSpace(transportId);

        // self 는 콜백이 참조할 수 있도록 captured local 로 둔다.
        WebRtcSendTransport? self = null;

        FpTransportOnConnectCb connectCb = (_, token, dtlsUtf8) =>
        {
            string dtls = Marshal.PtrToStringUTF8(dtlsUtf8) ?? string.Empty;
            self?.OnConnectRequested?.Invoke(token, dtls);
        };

        FpTransportOnProduceCb produceCb = (_, token, kindUtf8, rtpUtf8, appUtf8) =>
        {
            string kind = Marshal.PtrToStringUTF8(kindUtf8) ?? string.Empty;
            string rtp = Marshal.PtrToStringUTF8(rtpUtf8) ?? string.Empty;
            string app = Marshal.PtrToStringUTF8(appUtf8) ?? string.Empty;
            self?.OnProduceRequested?.Invoke(token, kind, rtp, app);
        };

        FpTransportOnStateCb stateCb = (_, stateUtf8) =>
        {
            string state = Marshal.PtrToStringUTF8(stateUtf8) ?? string.Empty;
            self?.OnConnectionStateChanged?.Invoke(state);
        };

        nint connectPtr = Marshal.GetFunctionPointerForDelegate(connectCb);
        nint producePtr = Marshal.GetFunctionPointerForDelegate(produceCb);
        nint statePtr = Marshal.GetFunctionPointerForDelegate(stateCb);

        int rc = fp_send_transport_create(
            device.NativeHandle,
            transportId,
            iceParametersJson,
            iceCandidatesJson,
            dtlsParametersJson,
            connectPtr,
            producePtr,
            statePtr,
            0,
            out nint handle);
        // A zero handle counts as failure; if this throws, the delegates are unreferenced and no
        // transport object exists.
        if (rc != 0 || handle == 0)
        {
            throw new WebRtcNativeException($"fp_send_transport_create 실패 (status={rc})", rc);
        }

        TransportHandle safe = new();
        safe.SetHandleFromNative(handle);
        // Delegates are stored in fields to keep the native function pointers valid for the
        // transport's lifetime.
        self = new WebRtcSendTransport(safe, connectCb, produceCb, stateCb);
        return self;
    }

    /// <summary>OnConnectRequested 콜백의 token 을 echo 해 완료 신호를 송신한다.</summary>
    public static void ConnectComplete(long token, bool success)
    {
        // Static: the native side matches completion by token, with no transport handle.
        fp_send_transport_connect_complete(token, success ? 1 : 0);
    }

    /// <summary>OnProduceRequested 콜백의 token 을 echo 해 서버가 채번한 producerId 를 전달한다.</summary>
    public static void ProduceComplete(long token, string producerId)
    {
        fp_send_transport_produce_complete(token, producerId);
    }

    /// <summary>
    /// 동적 producer 생성. encodingsJson 은 mediasoup produce 의 encodings JSON.
    /// codecOptionsJson/appDataJson 은 optional (appDataJson 기본값 "{}").
    /// </summary>
    public (WebRtcProducer Producer, string ProducerId) Produce(
        WebRtcMediaTrack track,
        string encodingsJson,
        string? codecOptionsJson = null,
        string? appDataJson = null)
    {
        ArgumentNullException.ThrowIfNull(track);
        int rc = fp_send_transport_produce(
            _handle.DangerousGetHandle(),
            track.NativeHandle,
            encodingsJson,
            codecOptionsJson,
            appDataJson ?? "{}",
            out nint pProd,
            out nint pProdId);
        if (rc != 0 || pProd == 0)
        {
            // The native last-error string is fetched and freed here before throwing.
            nint err = fp_get_last_error();
            string detail = err == 0 ? "(no detail)" : Marshal.PtrToStringUTF8(err)!;
            if (err != 0)
            {
                fp_string_free(err);
            }

            throw new WebRtcNativeException($"fp_send_transport_produce 실패 (status={rc}) native_error={detail}", rc);
        }

        string producerId = Marshal.PtrToStringUTF8(pProdId) ?? string.Empty;
        // The id string is native-owned and freed after copying; a null pointer yields an empty
        // id.
        if (pProdId != 0)
        {
            fp_string_free(pProdId);
        }

        return (new WebRtcProducer(pProd), producerId);
    }

    /// <summary>Transport 를 닫는다.</summary>
    public void Close()
    {
        // Close does not release the handle; Dispose still has to run.
        fp_send_transport_close(_handle.DangerousGetHandle());
    }

    /// <summary>stats JSON snapshot 을 반환한다. native 문자열은 복사 후 즉시 해제한다.</summary>
    public string? GetStatsJson()
    {
        nint p = fp_send_transport_get_stats(_handle.DangerousGetHandle());
        if (p == 0)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUTF8(p);
        }
        finally
        {
            fp_string_free(p);
        }
    }

    public void Dispose()
    {
        // The pin is freed before the handle is released, so the instance may be collected while
        // native still owns the transport.
        if (_cbPin.IsAllocated)
        {
            _cbPin.Free();
        }

        _handle.Dispose();
    }

    private sealed class TransportHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public TransportHandle() : base(true) { }

        protected override bool ReleaseHandle()
        {
            fp_send_transport_release(handle);
            return true;
        }

        internal void SetHandleFromNative(nint h) => SetHandle(h);
    }
}
