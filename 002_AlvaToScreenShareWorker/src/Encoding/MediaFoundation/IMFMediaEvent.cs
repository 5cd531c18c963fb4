using System.Runtime.InteropServices;

namespace AlvaTo.ScreenShare.Worker.Encoding.MediaFoundation;

[ComImport]
[Guid("DF598932-F10C-4E39-BBA2-C308F101DAA3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaEvent
{
    /// <summary>
    /// Named GetType_ so it does not collide with object.GetType.
    /// </summary>
    [PreserveSig]
    int GetType_(out uint pmet);

    [PreserveSig]
    int GetExtendedType(out Guid pguidExtendedType);

    [PreserveSig]
    int GetStatus(out int phrStatus);

    /// <summary>
    /// Takes a raw pointer to a native PROPVARIANT buffer owned by the caller.
    /// </summary>
    [PreserveSig]
    int GetValue(nint pvValue);

    [PreserveSig]
    int SetValue(nint pvValue);
}
