/*
 * Wraps a native factory pointer in a SafeHandle that treats zero or -1 as invalid and frees a
 * valid pointer through fp_factory_release.
 */
using System;
using AlvaTo.WebRTC.Interop;
using Microsoft.Win32.SafeHandles;

namespace AlvaTo.WebRTC;

internal sealed class FactoryHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public FactoryHandle() : base(ownsHandle: true) { }
    protected override bool ReleaseHandle()
    {
        NativeMethods.fp_factory_release(handle);
        return true;
    }
    internal void SetHandleFromNative(IntPtr h) => SetHandle(h);
}
