/*
 * Managed binding of the Media Foundation async callback; members must stay in native vtable order
 * because COM calls dispatch by slot.
 */
using System.Runtime.InteropServices;

namespace AlvaTo.ScreenShare.Worker.Encoding.MediaFoundation;

[ComImport]
[Guid("A27003CF-2354-4F2A-8D6A-AB7CFF15437E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFAsyncCallback
{
    [PreserveSig]
    int GetParameters(out uint pdwFlags, out uint pdwQueue);

    [PreserveSig]
    int Invoke(nint pAsyncResult);
}
