/*
 * Wraps one native device created from a factory. Create checks the native status and pointer,
 * then hands the pointer to a SafeHandle that calls fp_device_release when the device is disposed.
 * Load, CanProduce and GetRtpCapabilitiesJson all pass that same pointer to native calls. Any text
 * the native side returns is copied into a managed string and then freed with fp_string_free.
 */
using System.Runtime.InteropServices;
using AlvaTo.WebRTC.Interop;
using Microsoft.Win32.SafeHandles;

namespace AlvaTo.WebRTC;

/// <summary>
/// 공유 Device 핸들 — 라우터 RTP capabilities 로딩과 capabilities 조회를 담당한다.
/// Release가 Dispose에 연결되어 안전하게 해제된다.
/// </summary>
public sealed class WebRtcDevice : IDisposable
{
    /// <summary>
    /// Owns the native device pointer and releases it exactly once through ReleaseHandle.
    /// </summary>
    private readonly DeviceHandle _handle;

    /// <summary>
    /// Holds a reference to the factory the device was created from.
    /// </summary>
    internal WebRtcFactory Factory { get; }

    private WebRtcDevice(DeviceHandle handle, WebRtcFactory factory)
    {
        _handle = handle;
        Factory = factory;
    }

    /// <summary>디바이스를 생성한다.</summary>
    public static WebRtcDevice Create(WebRtcFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        var status = NativeMethods.fp_device_create(factory.NativeHandle, out var raw);
        // A zero pointer counts as failure even when status is 0, so the exception can report
        // status=0.
        if (status != 0 || raw == 0)
        {
            throw new WebRtcNativeException($"fp_device_create 실패 (status={status})", status);
        }
        // The handle is only filled after the checks pass, so ReleaseHandle never runs on a zero
        // pointer.
        var handle = new DeviceHandle();
        handle.SetHandleFromNative(raw);
        return new WebRtcDevice(handle, factory);
    }

    /// <summary>라우터 RTP capabilities JSON으로 디바이스를 초기화한다.</summary>
    public void Load(string routerRtpCapabilitiesJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routerRtpCapabilitiesJson);
        var status = NativeMethods.fp_device_load(_handle.DangerousGetHandle(), routerRtpCapabilitiesJson);
        if (status != 0)
        {
            // The detail text is optional: a zero error pointer gives "(no detail)".
            var errPtr = NativeMethods.fp_get_last_error();
            string detail = errPtr == 0 ? "(no detail)" : Marshal.PtrToStringUTF8(errPtr)!;
            if (errPtr != 0)
            {
                // The native string is freed only after it has been copied into detail.
                NativeMethods.fp_string_free(errPtr);
            }
            throw new WebRtcNativeException($"fp_device_load 실패 (status={status}) native_error={detail}", status);
        }
    }

    /// <summary>주어진 미디어 kind(audio/video)를 프로듀스할 수 있는지.</summary>
    public bool CanProduce(string kind)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        // Any nonzero native result counts as true.
        return NativeMethods.fp_device_can_produce(_handle.DangerousGetHandle(), kind) != 0;
    }

    /// <summary>
    /// 현재 device의 RTP capabilities를 JSON으로 반환한다.
    /// 네이티브가 값을 내주지 않으면 null을 반환한다.
    /// </summary>
    public string? GetRtpCapabilitiesJson()
    {
        var raw = NativeMethods.fp_device_get_rtp_capabilities(_handle.DangerousGetHandle());
        if (raw == 0)
        {
            return null;
        }
        // The JSON is copied first and the native buffer freed afterwards, so the caller gets a
        // string that no longer depends on native memory.
        var json = Marshal.PtrToStringUTF8(raw);
        NativeMethods.fp_string_free(raw);
        return json;
    }

    internal nint NativeHandle => _handle.DangerousGetHandle();

    public void Dispose() => _handle.Dispose();

    private sealed class DeviceHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public DeviceHandle() : base(ownsHandle: true) { }

        protected override bool ReleaseHandle()
        {
            // Returns true whatever the native release does.
            NativeMethods.fp_device_release(handle);
            return true;
        }

        internal void SetHandleFromNative(nint h) => SetHandle(h);
    }
}
