/*
 * Creates an H.264 video track or an Opus audio track from a factory and owns it through a
 * SafeHandle that calls fp_media_track_release. The kind is fixed when the track is created. Each
 * push method checks that kind before touching any memory. The method then pins the caller's data
 * with fixed and makes one synchronous native call. A nonzero status from that call becomes a
 * WebRtcNativeException.
 */
using AlvaTo.WebRTC.Interop;
using Microsoft.Win32.SafeHandles;

namespace AlvaTo.WebRTC;

/// <summary>
/// PeerConnection에 부착할 로컬 미디어 트랙 + 프레임 소스.
/// H.264 인코딩은 상위가 소유하고, 인코딩된 프레임을 Push로 공급하면
/// 프레임 청킹·RTP 페이로딩은 네이티브가 처리한다.
/// Dispose는 SafeHandle을 통해 안전하게 소유권을 반납한다.
/// </summary>
public sealed class WebRtcMediaTrack : IDisposable
{
    /// <summary>
    /// Chosen by the factory method and never changed; it decides which push method may be called.
    /// </summary>
    public enum MediaKind
    {
        Audio,
        Video
    }

    private readonly TrackHandle _handle;

    public MediaKind Kind { get; }

    private WebRtcMediaTrack(TrackHandle h, MediaKind kind)
    {
        _handle = h;
        Kind = kind;
    }

    /// <summary>H.264 비디오 트랙을 생성한다.</summary>
    public static WebRtcMediaTrack CreateVideo(WebRtcFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // Failure means a nonzero status or a zero pointer; either one throws before any handle is
        // wrapped.
        var status = NativeMethods.fp_video_track_create(factory.NativeHandle, out var raw);
        if (status != 0 || raw == 0)
        {
            throw new WebRtcNativeException($"fp_video_track_create 실패 (status={status})", status);
        }
        var handle = new TrackHandle();
        handle.SetHandleFromNative(raw);
        return new WebRtcMediaTrack(handle, MediaKind.Video);
    }

    /// <summary>Opus 오디오 트랙을 생성한다.</summary>
    public static WebRtcMediaTrack CreateAudio(WebRtcFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        var status = NativeMethods.fp_audio_track_create(factory.NativeHandle, out var raw);
        if (status != 0 || raw == 0)
        {
            throw new WebRtcNativeException($"fp_audio_track_create 실패 (status={status})", status);
        }
        var handle = new TrackHandle();
        handle.SetHandleFromNative(raw);
        return new WebRtcMediaTrack(handle, MediaKind.Audio);
    }

    /// <summary>
    /// 인코딩된 H.264 프레임 1개를 네이티브로 전달한다. Annex-B(start code) 단위 bytes.
    /// </summary>
    public unsafe void PushVideoEncoded(
        string rid, ReadOnlySpan<byte> data, long timestamp90khz, bool isKeyframe, int width, int height)
    {
        // Pushing video to an audio track throws before any pinning is done.
        if (Kind != MediaKind.Video)
        {
            throw new InvalidOperationException("video track 전용");
        }

        // If the span is empty, the pinned pointer is null and Size is 0.
        fixed (byte* dataPtr = &data.GetPinnableReference())
        {
            // rid는 호출 동안 유효(GC 이동 없음)해야 하므로 고정 후 전달.
            var ridBytes = System.Text.Encoding.UTF8.GetBytes(rid + "\0");
            // The rid is encoded with an explicit trailing zero so the native side can read it as
            // a C string. A null rid concatenates to just the terminator, so it arrives as an
            // empty string.
            fixed (byte* ridPtr = ridBytes)
            {
                // The keyframe flag becomes the integer 1 or 0. Size is the span length in bytes.
                var frame = new NativeMethods.FpEncodedVideoFrame
                {
                    RidUtf8 = (nint)ridPtr,
                    DataPtr = (nint)dataPtr,
                    Size = (nuint)data.Length,
                    Timestamp90khz = timestamp90khz,
                    IsKeyframe = isKeyframe ? 1 : 0,
                    Width = width,
                    Height = height
                };
                // The frame is passed by reference. Its data and rid pointers point into memory
                // pinned by the enclosing fixed blocks, so they are only valid during this call.
                var status = NativeMethods.fp_video_track_push_encoded(_handle.DangerousGetHandle(), in frame);
                if (status != 0)
                {
                    throw new WebRtcNativeException($"fp_video_track_push_encoded 실패 (status={status})", status);
                }
            }
        }
    }

    /// <summary>
    /// 10ms 분량의 인터리브 stereo 48kHz PCM(960 int16)을 네이티브로 전달한다.
    /// timestampUs는 캡처 timestamp(µs)다.
    /// </summary>
    public unsafe void PushAudioPcm(ReadOnlySpan<short> samples, long timestampUs)
    {
        if (Kind != MediaKind.Audio)
        {
            throw new InvalidOperationException("audio track 전용");
        }
        // 48,000 samples per second × 0.01 s = 480 samples per channel; × 2 channels = 960
        // interleaved values.
        if (samples.Length != 960)
        {
            throw new ArgumentException(
                "48kHz stereo PCM must contain exactly 960 samples (10ms).",
                paramName: nameof(samples));
        }

        fixed (short* p = &samples.GetPinnableReference())
        {
            // The length passed is the count of int16 samples (960), not a byte count.
            var status = NativeMethods.fp_audio_track_push_pcm(_handle.DangerousGetHandle(), (nint)p, (nuint)samples.Length, timestampUs);
            if (status != 0)
            {
                throw new WebRtcNativeException($"fp_audio_track_push_pcm 실패 (status={status})", status);
            }
        }
    }

    internal nint NativeHandle => _handle.DangerousGetHandle();

    public void Dispose() => _handle.Dispose();

    private sealed class TrackHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// ownsHandle true makes Dispose and finalization run ReleaseHandle.
        /// </summary>
        public TrackHandle() : base(ownsHandle: true) { }

        protected override bool ReleaseHandle()
        {
            // Reports success regardless of what the native release does.
            NativeMethods.fp_media_track_release(handle);
            return true;
        }

        /// <summary>
        /// Exposes SetHandle so the factory methods can fill a handle that was built with the
        /// default constructor.
        /// </summary>
        internal void SetHandleFromNative(nint h) => SetHandle(h);
    }
}
