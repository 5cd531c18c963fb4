using System;
using System.Runtime.InteropServices;
using Serilog;
using Vortice.MediaFoundation;

namespace AlvaTo.ScreenShare.Worker.Encoding.MediaFoundation;

/// <summary>
/// MFT transform 의 ICodecAPI interface 캐스팅/관리 — forced keyframe + GOP 조정.
///
/// ICodecAPI (`901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA`) 는 MFT hardware 인코더 (NVENC / QSV / AMF)
/// 와 일부 SW MFT 가 노출하는 codec 고유 property 인터페이스다. Vortice 의
/// <see cref="IMFTransform"/> 는 ICodecAPI 를 상속하지 않으므로 본 헬퍼에서
/// QueryInterface 로 분리 보관하고 SetValue 는 raw vtable 호출.
///
/// <para>
/// 핵심 사용 케이스:
/// </para>
/// <list type="bullet">
///   <item><description>
///     <b>ForceKeyFrame</b> — 다음 frame 을 IDR 로 강제 → 신규 RTP
///     subscriber 의 디코딩 보장. <c>CODECAPI_AVEncVideoForceKeyFrame</c> GUID `398C1B98-8353-475A-9EF2-8F265D260345`,
///     VT_UI4 1 설정.
///   </description></item>
///   <item><description>
///     <b>GOP 조정</b> — IDR 주기 (frame 단위). <c>CODECAPI_AVEncMPVGOPSize</c> GUID
///     `95F31B26-95A4-41AA-9303-246A7FC6EEF1`, VT_UI4 설정.
///   </description></item>
/// </list>
///
/// <para>
/// 동작 정책:
/// </para>
/// <list type="bullet">
///   <item><description>
///     QueryInterface 가 실패하면 <see cref="TryCreate"/> 가 null 을 반환 — 호출자는 keyframe interval 기반
///     fallback 만 사용.
///   </description></item>
///   <item><description>
///     SetValue 호출이 실패해도 throw 하지 않는다 — best-effort 정책, false 반환.
///   </description></item>
///   <item><description>
///     ICodecAPI 인터페이스 lifetime 은 encoder 의 transform 과 동일 — encoder 정리 시 같이 Release.
///   </description></item>
/// </list>
///
/// <para>
/// 참조: Microsoft Learn — CODECAPI_AVEncVideoForceKeyFrame / CODECAPI_AVEncMPVGOPSize.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
internal sealed class MediaFoundationCodecApiHandle : IDisposable
{
    /// <summary>ICodecAPI interface IID — `901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA`.</summary>
    internal static readonly Guid CodecApiIid =
        new Guid("901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA");

    /// <summary>CODECAPI_AVEncVideoForceKeyFrame GUID — `398C1B98-8353-475A-9EF2-8F265D260345`.</summary>
    internal static readonly Guid ForceKeyFrameProperty =
        new Guid("398C1B98-8353-475A-9EF2-8F265D260345");

    /// <summary>CODECAPI_AVEncMPVGOPSize GUID — `95F31B26-95A4-41AA-9303-246A7FC6EEF1`.</summary>
    internal static readonly Guid GopSizeProperty =
        new Guid("95F31B26-95A4-41AA-9303-246A7FC6EEF1");

    /// <summary>VARIANT vt 코드 — VT_UI4 = 19.</summary>
    internal const ushort VariantTypeUInt32 = 19;

    /// <summary>VARIANT vt 코드 — VT_BOOL = 11.</summary>
    internal const ushort VariantTypeBool = 11;

    // vtable index — ICodecAPI (extends IUnknown):
    //   [0..2] IUnknown: QueryInterface(0), AddRef(1), Release(2)
    //   [3] IsSupported, [4] IsModifiable, [5] GetParameterRange, [6] GetParameterValues,
    //   [7] GetDefaultValue, [8] GetValue, [9] SetValue
    private const int SetValueVtableIndex = 9;

    /// <summary>VARIANT 호환 레이아웃 (vt + reserved + union 첫 8 바이트; blittable).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CodecApiVariant
    {
        /// <summary>
        /// The layout is 8 bytes of header (vt plus three reserved words) followed by the union.
        /// The field order must not change, because native SetValue reads this struct through a
        /// pointer.
        /// </summary>
        public ushort Vt;
        public ushort Reserved1;
        public ushort Reserved2;
        public ushort Reserved3;

        /// <summary>vt 가 VT_UI4 (19) 일 때의 union 영역 첫 4 바이트.</summary>
        public uint UIntValue;

        /// <summary>union 나머지 — 본 정책은 UInt32 만 사용.</summary>
        public uint Reserved4;

        /// <summary>VT_UI4 값을 갖는 VARIANT.</summary>
        public static CodecApiVariant UInt32(uint value) => new()
        {
            Vt = VariantTypeUInt32,
            UIntValue = value
        };
    }

    private nint _ptr;

    private MediaFoundationCodecApiHandle(nint ptr)
    {
        _ptr = ptr;
    }

    /// <summary>
    /// IMFTransform 에서 ICodecAPI 인터페이스를 QueryInterface 로 획득.
    /// 실패 시 null — 일부 MFT 가 ICodecAPI 를 노출하지 않을 수 있으므로
    /// 호출자는 null 일 때 fallback (keyframe interval 만 사용) 으로 분기.
    /// </summary>
    public static MediaFoundationCodecApiHandle? TryCreate(
        IMFTransform transform, ILogger logger, string rid, int keyframeIntervalFrames)
    {
        ArgumentNullException.ThrowIfNull(transform);
        ArgumentNullException.ThrowIfNull(logger);

        try
        {
            // SharpGen.Runtime.CppObject.NativePointer 는 IMFTransform 의 native pointer.
            // QueryInterface 로 ICodecAPI interface 획득 — AddRef 적용 (본 핸들이 Release 책임).
            int hr = Marshal.QueryInterface(transform.NativePointer, in CodecApiIid, out nint iface);
            // A zero HRESULT alone is not trusted; a null interface pointer is also treated as
            // unsupported.
            if (hr != 0 || iface == nint.Zero)
            {
                logger.Warning(
                    "ICodecAPI QueryInterface 실패 — codec API keyframe request 불가 layer={Rid}",
                    rid);
                return null;
            }

            logger.Information(
                "ICodecAPI 획득 — forced keyframe 매 {Frames} 프레임 layer={Rid}",
                keyframeIntervalFrames, rid);
            return new MediaFoundationCodecApiHandle(iface);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "ICodecAPI 획득 예외 layer={Rid}", rid);
            return null;
        }
    }

    /// <summary>
    /// 다음 frame 을 IDR 로 강제 — 신규 RTP subscriber 의 디코딩 보장.
    /// CODECAPI_AVEncVideoForceKeyFrame (GUID 398C1B98-8353-475A-9EF2-8F265D260345) 에
    /// VT_UI4 = 1 (TRUE) 을 SetValue 한다.
    ///
    /// 실패 시 false (best-effort).
    /// </summary>
    public bool TryForceNextKeyFrame()
    {
        return TrySetUInt32(ForceKeyFrameProperty, value: 1);
    }

    /// <summary>
    /// GOP size (IDR 주기, frame 단위) 설정 — CODECAPI_AVEncMPVGOPSize (GUID 95F31B26-...) VT_UI4.
    /// </summary>
    public bool TrySetGopSize(uint frameCount)
    {
        return TrySetUInt32(GopSizeProperty, frameCount);
    }

    /// <summary>
    /// 임의 UInt32 property 설정.
    /// </summary>
    public bool TrySetUInt32Property(Guid property, uint value)
    {
        return TrySetUInt32(property, value);
    }

    /// <summary>
    /// 임의 bool property 설정 — VT_BOOL (VARIANT_TRUE = 0xFFFF).
    /// </summary>
    public bool TrySetBoolProperty(Guid property, bool value)
    {
        return TrySetUInt32(property, value ? 0xFFFFu : 0u, VariantTypeBool);
    }

    /// <summary>Raw vtable[9] SetValue 호출 — VARIANT native 호출.</summary>
    private unsafe bool TrySetUInt32(Guid property, uint value, ushort variantType = VariantTypeUInt32)
    {
        if (_ptr == nint.Zero)
        {
            return false;
        }

        // The first pointer-sized word of a COM object is its vtable. Slot 9 is at byte offset 9 ×
        // nint.Size, which is 72 on x64.
        nint vtable = Marshal.ReadIntPtr(_ptr);
        nint setValuePtr = Marshal.ReadIntPtr(vtable, SetValueVtableIndex * nint.Size);

        // SetValue(this, const GUID*, VARIANT*) — GUID pointer (param 1) + VARIANT pointer (param 2).
        var variant = CodecApiVariant.UInt32(value);
        variant.Vt = variantType;
        // Only HRESULT 0 (S_OK) counts as success. Other success codes such as S_FALSE are
        // reported as false.
        int hr = ((delegate* unmanaged[MemberFunction]<nint, Guid*, CodecApiVariant*, int>)setValuePtr)(
            _ptr, &property, &variant);

        return hr == 0;
    }

    /// <summary>ICodecAPI 인터페이스 Release — encoder Dispose 시 호출.</summary>
    public void Dispose()
    {
        if (_ptr == nint.Zero)
        {
            return;
        }

        try
        {
            Marshal.Release(_ptr);
        }
        finally
        {
            // The pointer is cleared even if Release throws, so a second Dispose or a later
            // SetValue becomes a no-op and never touches a freed interface.
            _ptr = nint.Zero;
        }

        GC.SuppressFinalize(this);
    }
}
