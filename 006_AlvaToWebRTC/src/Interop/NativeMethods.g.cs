using System;
using System.Runtime.InteropServices;

namespace AlvaTo.WebRTC.Interop;

internal static partial class NativeMethods
{
    internal const string DllName = "fp_webrtc";

    internal struct FpIceServer
    {
        public IntPtr UrlsUtf8;
        public IntPtr UsernameUtf8;
        public IntPtr CredentialUtf8;
    }

    internal struct FpPeerConfig
    {
        public IntPtr IceServersPtr;
        public int IceServerCount;
        public int DtlsRole;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FpPeerStateCb(IntPtr userData, int iceState, int peerState, int signalingState);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FpIceCandidateCb(
        IntPtr userData,
        IntPtr sdpUtf8,
        IntPtr sdpMidUtf8,
        int sdpMlineIndex);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FpSdpCreatedCb(
        IntPtr userData,
        int status,
        IntPtr typeUtf8,
        IntPtr sdpUtf8);

    internal struct FpEncodedVideoFrame
    {
        public IntPtr RidUtf8;
        public IntPtr DataPtr;
        public nuint Size;
        public long Timestamp90khz;
        public int IsKeyframe;
        public int Width;
        public int Height;
    }

    internal struct FpSimulcastLayer
    {
        public IntPtr RidUtf8;
        public int Width;
        public int Height;
        public int MaxFps;
        public int MaxBitrateBps;
    }

    internal struct FpFactoryLayer
    {
        public IntPtr RidUtf8;
        public int Width;
        public int Height;
    }

    internal struct FpEncoderRequest
    {
        public int RequestKeyframe;
        public int TargetBitrateBps;
        public int TargetFramerate;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FpEncoderControlCb(
        IntPtr userData,
        IntPtr ridUtf8,
        IntPtr request);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FpTransportOnConnectCb(
        IntPtr userData,
        long token,
        IntPtr dtlsParamsJsonUtf8);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FpTransportOnProduceCb(
        IntPtr userData,
        long token,
        IntPtr kindUtf8,
        IntPtr rtpParamsJsonUtf8,
        IntPtr appDataJsonUtf8);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void FpTransportOnStateCb(
        IntPtr userData,
        IntPtr stateUtf8);

    internal const int FP_OK = 0;
    internal const int FP_ERR_INVALID_ARG = -1;
    internal const int FP_ERR_INVALID_STATE = -2;
    internal const int FP_ERR_NOT_FOUND = -3;
    internal const int FP_ERR_OUT_OF_MEMORY = -4;
    internal const int FP_ERR_CALLBACK_REJECTED = -5;
    internal const int FP_ERR_INTERNAL = -100;

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial int fp_factory_create(out IntPtr outFactory);

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial void fp_factory_release(IntPtr factory);

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial int fp_peer_create(IntPtr factory, in FpPeerConfig config, IntPtr stateCb, IntPtr iceCb, IntPtr userData, out IntPtr outPeer);

    [LibraryImport(DllName, EntryPoint = "fp_peer_release")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial void fp_peer_release(IntPtr peer);

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial int fp_peer_create_offer(IntPtr peer, IntPtr sdpCb, IntPtr userData);

    [LibraryImport(DllName, EntryPoint = "fp_peer_set_local_description")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal unsafe static partial int fp_peer_set_local_description(IntPtr peer, byte* type, byte* sdp, out int outStatus);

    [LibraryImport(DllName, EntryPoint = "fp_peer_set_remote_description")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal unsafe static partial int fp_peer_set_remote_description(IntPtr peer, byte* type, byte* sdp, out int outStatus);

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial int fp_peer_get_dtls_fingerprint(IntPtr peer, out IntPtr outAlgorithm, out IntPtr outValue);

    [LibraryImport(DllName, EntryPoint = "fp_string_free")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial void fp_string_free(IntPtr str);

    [LibraryImport(DllName, EntryPoint = "fp_factory_set_encoder_control_callback")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial int fp_factory_set_encoder_control_callback(IntPtr factory, IntPtr controlCb, IntPtr userData);

    [LibraryImport(DllName, EntryPoint = "fp_factory_set_simulcast_layers")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial int fp_factory_set_simulcast_layers(IntPtr factory, IntPtr layers, int count);

    [LibraryImport(DllName, EntryPoint = "fp_peer_add_simulcast_video")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial int fp_peer_add_simulcast_video(IntPtr peer, IntPtr layers, int layerCount, IntPtr controlCb, IntPtr userData);

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial int fp_peer_video_push_encoded(IntPtr peer, in FpEncodedVideoFrame frame);

    [LibraryImport(DllName, EntryPoint = "fp_peer_add_audio")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial int fp_peer_add_audio(IntPtr peer, int sampleRate, int channels);

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial int fp_peer_audio_push_pcm(IntPtr peer, IntPtr samples, nuint sampleCount, long timestampUs);

    [LibraryImport(DllName, EntryPoint = "fp_device_release")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial void fp_device_release(IntPtr device);

    [LibraryImport(DllName, EntryPoint = "fp_device_get_rtp_capabilities")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial IntPtr fp_device_get_rtp_capabilities(IntPtr device);

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial int fp_device_create(IntPtr factory, out IntPtr outDevice);

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal unsafe static partial int fp_device_load(IntPtr device, byte* routerRtpCapsJson);

    [LibraryImport(DllName, EntryPoint = "fp_device_can_produce")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal unsafe static partial int fp_device_can_produce(IntPtr device, byte* kind);

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial int fp_video_track_create(IntPtr factory, out IntPtr outTrack);

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial int fp_audio_track_create(IntPtr factory, out IntPtr outTrack);

    [LibraryImport(DllName, EntryPoint = "fp_media_track_release")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial void fp_media_track_release(IntPtr track);

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial int fp_video_track_push_encoded(IntPtr track, in FpEncodedVideoFrame frame);

    [LibraryImport(DllName, EntryPoint = "fp_audio_track_push_pcm")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial int fp_audio_track_push_pcm(IntPtr track, IntPtr samples, nuint sampleCount, long timestampUs);

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal unsafe static partial int fp_send_transport_create(IntPtr device, byte* id, byte* iceParamsJson, byte* iceCandidatesJson, byte* dtlsParamsJson, IntPtr connectCb, IntPtr produceCb, IntPtr stateCb, IntPtr userData, out IntPtr outTransport);

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal unsafe static partial int fp_send_transport_produce(IntPtr transport, IntPtr track, byte* encodingsJson, byte* codecOptionsJson, byte* appDataJson, out IntPtr outProducer, out IntPtr outProducerIdUtf8);

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal unsafe static partial void fp_send_transport_produce_complete(long token, byte* producerId);

    [LibraryImport(DllName, EntryPoint = "fp_send_transport_connect_complete")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial void fp_send_transport_connect_complete(long token, int status);

    [LibraryImport(DllName, EntryPoint = "fp_send_transport_close")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial void fp_send_transport_close(IntPtr transport);

    [LibraryImport(DllName, EntryPoint = "fp_send_transport_release")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial void fp_send_transport_release(IntPtr transport);

    [LibraryImport(DllName, EntryPoint = "fp_producer_release")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial void fp_producer_release(IntPtr producer);

    [LibraryImport(DllName, EntryPoint = "fp_producer_get_stats")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial IntPtr fp_producer_get_stats(IntPtr producer);

    [LibraryImport(DllName, EntryPoint = "fp_send_transport_get_stats")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial IntPtr fp_send_transport_get_stats(IntPtr transport);

    [LibraryImport(DllName, EntryPoint = "fp_get_last_error")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static partial IntPtr fp_get_last_error();
}
