/*
 * Wraps one native WebRTC peer behind a managed object and forwards configuration, SDP, encoded
 * H.264 access units and PCM audio to the fp_peer_* functions through P/Invoke. Create pins the
 * instance with a GCHandle and passes its pointer to native as user data. The static trampolines
 * use that pointer to map native state and ICE callbacks back to the StateChanged and
 * IceCandidateDiscovered events, which run on whatever thread native calls from. Strings and
 * arrays given to native are copied to CoTaskMem or pinned only for the length of each call, and
 * non-zero native status codes surface as WebRtcNativeException. CreateOfferAsync turns a one-shot
 * native callback into a Task, and Dispose releases the native peer and then the pin.
 */
using System.Runtime.InteropServices;

using AlvaTo.WebRTC.Interop;

using Microsoft.Win32.SafeHandles;

using static AlvaTo.WebRTC.Interop.NativeMethods;

namespace AlvaTo.WebRTC;

/// <summary>
/// SFU 모드의 sender Peer 관리 래퍼.
///
/// 호출 흐름:
/// <list type="number">
///   <item>[C#] WebRtcFactory → WebRtcPeer.Create(SFU config)</item>
///   <item>[C#] CreateOfferAsync → SDP offer</item>
///   <item>[C#] (시그널링) SFU 로 offer 전송 → answer 수신</item>
///   <item>[C#] SetRemoteDescription(answer)</item>
///   <item>이후 PushVideoFrame / PushAudioPcm 으로 미디어 송출</item>
/// </list>
///
/// 한 C# 프로세스에 *여러 Peer* 생성 가능 — 1:N 송출 시 WebRtcFactory 는 1개,
/// WebRtcPeer 만 N개.
/// </summary>
public sealed class WebRtcPeer : IDisposable
{
    private readonly PeerHandle _handle;
    /// <summary>
    /// The delegates are held in fields so they stay reachable, and their function pointers stay
    /// valid, for as long as the peer object is alive.
    /// </summary>
    private readonly FpPeerStateCb _stateCbDelegate;
    private readonly FpIceCandidateCb _iceCbDelegate;
    /// <summary>
    /// Normal (not pinned) handle to this instance; its IntPtr is the userData native echoes back
    /// to the trampolines, and it keeps the peer reachable until Dispose frees it.
    /// </summary>
    private GCHandle _userDataHandle;

    /// <summary>연결 상태 변화 콜백.</summary>
    public event Action<PeerStateSnapshot>? StateChanged;

    /// <summary>ICE candidate 발견 시 콜백 — 시그널링 채널로 trickle 송출.</summary>
    public event Action<IceCandidate>? IceCandidateDiscovered;

    private WebRtcPeer(PeerHandle handle, FpPeerStateCb stateCb, FpIceCandidateCb iceCb)
    {
        _handle = handle;
        _stateCbDelegate = stateCb;
        _iceCbDelegate = iceCb;
    }

    /// <summary>
    /// 새 Peer 를 생성한다.
    /// </summary>
    /// <param name="factory">실행 중인 WebRtcFactory</param>
    /// <param name="iceServerUrls">
    /// ICE 서버 URL 목록. 비어 있어도 된다.
    /// </param>
    public static unsafe WebRtcPeer Create(WebRtcFactory factory, IReadOnlyList<string> iceServerUrls)
    {
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(iceServerUrls);

        // Method-group conversions create the delegate instances whose function pointers are
        // passed below; the constructor stores them in the peer so they outlive this method.
        FpPeerStateCb stateCb = PeerStateTrampoline;
        FpIceCandidateCb iceCb = PeerIceTrampoline;
        WebRtcPeer peer = new(new PeerHandle(), stateCb, iceCb);
        // Allocated before fp_peer_create because its IntPtr is the userData argument of that
        // call.
        peer._userDataHandle = GCHandle.Alloc(peer, GCHandleType.Normal);

        // ICE server URL 배열을 unmanaged 로 복제
        List<nint> urlBufs = [];
        try
        {
            FpIceServer[] servers = new FpIceServer[iceServerUrls.Count];
            for (int i = 0; i < iceServerUrls.Count; i++)
            {
                // Each buffer is recorded in urlBufs as soon as it is allocated, so the finally
                // block frees every one even if a later allocation throws; the pointers are
                // therefore valid only during this method.
                nint p = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUTF8(iceServerUrls[i]);
                urlBufs.Add(p);
                servers[i] = new FpIceServer
                {
                    UrlsUtf8 = p,
                    UsernameUtf8 = 0,
                    CredentialUtf8 = 0,
                };
            }

            // Pinning keeps the struct array at a fixed address during the native call; with zero
            // URLs the array is empty and the pointer is null, so native receives IceServersPtr 0
            // and IceServerCount 0.
            fixed (FpIceServer* serversPtr = servers)
            {
                FpPeerConfig config = new()
                {
                    IceServersPtr = (nint)serversPtr,
                    IceServerCount = servers.Length,
                    DtlsRole = 1,
                };

                int rc = fp_peer_create(
                    factory.NativeHandle,
                    in config,
                    System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(stateCb),
                    System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(iceCb),
                    GCHandle.ToIntPtr(peer._userDataHandle),
                    out nint handle);
                // A zero status alone is not enough; a zero handle also counts as failure.
                if (rc != 0 || handle == 0)
                {
                    peer.Dispose();
                    throw new WebRtcNativeException($"fp_peer_create 실패 (status={rc})", rc);
                }

                // The handle is stored only after success; PeerHandle treats 0 and -1 as invalid,
                // and SafeHandle does not call ReleaseHandle for an invalid handle, so disposing
                // before this point does not call fp_peer_release.
                peer._handle.Set(handle);
            }

            return peer;
        }
        catch
        {
            peer.Dispose();
            throw;
        }
        finally
        {
            foreach (nint buf in urlBufs)
            {
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(buf);
            }
        }
    }

    /// <summary>
    /// Static entry point for native state callbacks; the instance is recovered from userData, and
    /// a zero pointer or a target that is not a WebRtcPeer is ignored.
    /// </summary>
    private static void PeerStateTrampoline(nint userData, int ice, int peer, int signaling)
    {
        if (userData == 0)
        {
            return;
        }

        GCHandle gch = GCHandle.FromIntPtr(userData);
        if (gch.Target is not WebRtcPeer self)
        {
            return;
        }

        // 콜백 스레드에서 동기 호출.
        self.StateChanged?.Invoke(new PeerStateSnapshot(
            (IceConnectionState)ice,
            (PeerConnectionState)peer,
            signaling));
    }

    private static void PeerIceTrampoline(nint userData, nint sdpUtf8, nint midUtf8, int index)
    {
        if (userData == 0)
        {
            return;
        }

        GCHandle gch = GCHandle.FromIntPtr(userData);
        if (gch.Target is not WebRtcPeer self)
        {
            return;
        }

        // Null native pointers become empty strings, so subscribers never receive null sdp or mid.
        string sdp = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(sdpUtf8) ?? string.Empty;
        string mid = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(midUtf8) ?? string.Empty;
        self.IceCandidateDiscovered?.Invoke(new IceCandidate(sdp, mid, index));
    }

    /// <summary>이 Peer 의 로컬 DTLS fingerprint 를 조회한다 (algorithm + value 쌍).</summary>
    public (string Algorithm, string Value) GetDtlsFingerprint()
    {
        // Only on success does control reach the try block, where both native strings are released
        // with fp_string_free even if converting either one throws.
        int rc = fp_peer_get_dtls_fingerprint(_handle.DangerousGetHandle(), out nint algoPtr, out nint valPtr);
        if (rc != 0)
        {
            throw new WebRtcNativeException($"fp_peer_get_dtls_fingerprint 실패 (status={rc})", rc);
        }

        try
        {
            string algorithm = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(algoPtr) ?? string.Empty;
            string value = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(valPtr) ?? string.Empty;
            return (algorithm, value);
        }
        finally
        {
            fp_string_free(algoPtr);
            fp_string_free(valPtr);
        }
    }

    /// <summary>SDP offer 를 비동기로 생성한다.</summary>
    public Task<SessionDescription> CreateOfferAsync(CancellationToken ct = default)
    {
        // Continuations are forced off the thread that completes the task, which here is the
        // native callback thread, so awaiting code does not run inside the callback.
        TaskCompletionSource<SessionDescription> tcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        // Cancellation only completes the task as canceled; a native callback that arrives later
        // finds TrySet* returning false and just frees its handle.
        ct.Register(() => tcs.TrySetCanceled(ct));

        // Declared before the lambda so the closure reads the value assigned after GCHandle.Alloc
        // when native eventually invokes it.
        GCHandle cbHandle = default;

        FpSdpCreatedCb cb = (nint userData, int status, nint typePtr, nint sdpPtr) =>
        {
            try
            {
                if (status != 0)
                {
                    tcs.TrySetException(new WebRtcNativeException(
                        $"createOffer 실패 (status={status})", status));
                    return;
                }

                // A null type pointer falls back to "offer".
                string type = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(typePtr) ?? "offer";
                string sdp = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(sdpPtr) ?? string.Empty;
                tcs.TrySetResult(new SessionDescription(type, sdp));
            }
            finally
            {
                cbHandle.Free();
            }
        };

        // Keeps the delegate alive until native invokes it, since native may call it
        // asynchronously after this method returns, even after cancellation.
        cbHandle = GCHandle.Alloc(cb);
        nint fnPtr = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(cb);

        try
        {
            // userData is passed as 0 because the callback reaches its state through the closure
            // rather than a GCHandle.
            int rc = fp_peer_create_offer(_handle.DangerousGetHandle(), fnPtr, 0);
            // A non-zero status faults the returned task instead of throwing, so the caller sees
            // the error when awaiting.
            if (rc != 0)
            {
                cbHandle.Free();
                tcs.TrySetException(new WebRtcNativeException($"fp_peer_create_offer 실패 (status={rc})", rc));
            }
        }
        catch
        {
            // Only reached if the native call itself throws; the IsAllocated check avoids freeing
            // twice if the callback already ran.
            if (cbHandle.IsAllocated)
            {
                cbHandle.Free();
            }

            throw;
        }

        return tcs.Task;
    }

    /// <summary>로컬 description 을 적용한다.</summary>
    public void SetLocalDescription(SessionDescription desc)
    {
        // Both the call result and the out status must be zero; the exception carries status, not
        // rc.
        int rc = fp_peer_set_local_description(_handle.DangerousGetHandle(), desc.Type, desc.Sdp, out int status);
        if (rc != 0 || status != 0)
        {
            throw new WebRtcNativeException(
                $"setLocalDescription 실패 (rc={rc} status={status})", status);
        }
    }

    /// <summary>
    /// simulcast layer 한 개의 설정 (rid / 해상도 / 최대 fps / 최대 bitrate).
    /// </summary>
    public readonly record struct SimulcastLayer(string Rid, int Width, int Height, int MaxFps, int MaxBitrateBps);

    /// <summary>
    /// Registers a simulcast video track from one or more layers; an empty list throws before any
    /// native call, and each rid is copied to CoTaskMem and freed in the finally block after
    /// fp_peer_add_simulcast_video returns.
    /// </summary>
    public unsafe void AddSimulcastVideo(IReadOnlyList<SimulcastLayer> layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        if (layers.Count == 0)
        {
            throw new ArgumentException("layers 비어 있음", nameof(layers));
        }

        List<nint> ridBufs = [];
        try
        {
            FpSimulcastLayer[] native = new FpSimulcastLayer[layers.Count];
            for (int i = 0; i < layers.Count; i++)
            {
                nint ridPtr = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUTF8(layers[i].Rid);
                ridBufs.Add(ridPtr);
                native[i] = new FpSimulcastLayer
                {
                    RidUtf8 = ridPtr,
                    Width = layers[i].Width,
                    Height = layers[i].Height,
                    MaxFps = layers[i].MaxFps,
                    MaxBitrateBps = layers[i].MaxBitrateBps,
                };
            }

            // The layer array is pinned only while the native call runs, so native sees a stable
            // pointer and layer count.
            fixed (FpSimulcastLayer* layersPtr = native)
            {
                int rc = fp_peer_add_simulcast_video(
                    _handle.DangerousGetHandle(),
                    (nint)layersPtr,
                    native.Length,
                    0,
                    0);
                if (rc != 0)
                {
                    throw new WebRtcNativeException($"fp_peer_add_simulcast_video 실패 (status={rc})", rc);
                }
            }
        }
        finally
        {
            foreach (nint p in ridBufs)
            {
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(p);
            }
        }
    }

    /// <summary>
    /// 인코딩된 H.264 Annex-B access unit 를 rid 에 해당하는 layer 로 push 한다.
    /// </summary>
    public unsafe void PushVideoFrame(string rid, ReadOnlySpan<byte> annexBNal,
        long timestamp90kHz, bool isKeyframe, int width, int height)
    {
        // A null or empty rid and an empty payload are rejected before any unmanaged allocation.
        ArgumentException.ThrowIfNullOrEmpty(rid);
        if (annexBNal.Length == 0)
        {
            throw new ArgumentException("annexBNal 비어 있음", nameof(annexBNal));
        }

        // The rid is copied to CoTaskMem once per frame and freed in the finally block, whether
        // the push succeeds or throws.
        nint ridPtr = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUTF8(rid);
        try
        {
            // The span is pinned for the native call only; Size is its length in bytes.
            fixed (byte* p = &annexBNal.GetPinnableReference())
            {
                FpEncodedVideoFrame frame = new()
                {
                    RidUtf8 = ridPtr,
                    DataPtr = (nint)p,
                    Size = (nuint)annexBNal.Length,
                    Timestamp90khz = timestamp90kHz,
                    IsKeyframe = isKeyframe ? 1 : 0,
                    Width = width,
                    Height = height,
                };

                int rc = fp_peer_video_push_encoded(_handle.DangerousGetHandle(), in frame);
                if (rc != 0)
                {
                    throw new WebRtcNativeException($"fp_peer_video_push_encoded 실패 (status={rc})", rc);
                }
            }
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(ridPtr);
        }
    }

    /// <summary>
    /// native 측에 audio 트랙을 추가한다.
    /// </summary>
    public void AddAudio(int sampleRate, int channels)
    {
        int rc = fp_peer_add_audio(_handle.DangerousGetHandle(), sampleRate, channels);
        if (rc != 0)
        {
            throw new WebRtcNativeException($"fp_peer_add_audio 실패 (status={rc})", rc);
        }
    }

    /// <summary>
    /// interleaved int16 PCM 한 chunk 를 native 측 audio 트랙에 push 한다. 비어 있으면 무시한다.
    /// </summary>
    public unsafe void PushAudioPcm(ReadOnlySpan<short> pcmInterleaved, long timestampUs = 0)
    {
        // An empty chunk returns without calling native, so it never throws for empty input.
        if (pcmInterleaved.Length == 0)
        {
            return;
        }

        fixed (short* p = &pcmInterleaved.GetPinnableReference())
        {
            // The count passed is the number of int16 values across all channels, not bytes or
            // frames: 480 stereo frames are 960 interleaved values, passed as 960.
            int rc = fp_peer_audio_push_pcm(
                _handle.DangerousGetHandle(),
                (nint)p,
                (nuint)pcmInterleaved.Length,
                timestampUs);
            if (rc != 0)
            {
                throw new WebRtcNativeException($"fp_peer_audio_push_pcm 실패 (status={rc})", rc);
            }
        }
    }

    /// <summary>원격 description 을 적용한다.</summary>
    public void SetRemoteDescription(SessionDescription desc)
    {
        // Same rule as SetLocalDescription: rc and status must both be zero, and the exception
        // reports status.
        int rc = fp_peer_set_remote_description(_handle.DangerousGetHandle(), desc.Type, desc.Sdp, out int status);
        if (rc != 0 || status != 0)
        {
            throw new WebRtcNativeException(
                $"setRemoteDescription 실패 (rc={rc} status={status})", status);
        }
    }

    /// <summary>
    /// The SafeHandle releases the native peer, then the GCHandle is freed; Free clears the field,
    /// so the IsAllocated guard makes a second Dispose skip it.
    /// </summary>
    public void Dispose()
    {
        _handle.Dispose();
        if (_userDataHandle.IsAllocated)
        {
            _userDataHandle.Free();
        }
    }

    /// <summary>
    /// Owns the native peer pointer (ownsHandle true) and frees it through fp_peer_release, always
    /// reporting success to the runtime.
    /// </summary>
    private sealed class PeerHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public PeerHandle() : base(true) { }

        protected override bool ReleaseHandle()
        {
            fp_peer_release(handle);
            return true;
        }

        /// <summary>
        /// Exposes the protected SetHandle so Create can store the pointer it gets back from
        /// fp_peer_create.
        /// </summary>
        internal void Set(nint h) => SetHandle(h);
    }
}
