/*
 * Binds the Media Foundation event queue so callers can pull events synchronously or through the
 * async callback.
 */
using System.Runtime.InteropServices;

namespace AlvaTo.ScreenShare.Worker.Encoding.MediaFoundation;

[ComImport]
[Guid("2CD0BD52-BCD5-4B89-B62C-EADC0C031E7D")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaEventGenerator
{
    /// <summary>
    /// The returned pointer holds a reference the caller must release.
    /// </summary>
    [PreserveSig]
    int GetEvent(uint dwFlags, out nint ppEvent);

    [PreserveSig]
    int BeginGetEvent(
        [MarshalAs(UnmanagedType.Interface)] IMFAsyncCallback pCallback,
        [MarshalAs(UnmanagedType.Interface)] object? punkState);

    /// <summary>
    /// pAsyncResult is the pointer passed to the callback's Invoke.
    /// </summary>
    [PreserveSig]
    int EndGetEvent(nint pAsyncResult, out nint ppEvent);

    [PreserveSig]
    int QueueEvent(uint met, in Guid guidExtendedType, int hrStatus, nint pvValue);
}
