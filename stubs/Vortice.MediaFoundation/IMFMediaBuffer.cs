// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>A media buffer.</summary>
public class IMFMediaBuffer : ComObject
{
    /// <summary>Wraps a native pointer.</summary>
    public IMFMediaBuffer(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Valid data length in bytes.</summary>
    public int CurrentLength { get => throw MediaFactory.Unavailable(); set => throw MediaFactory.Unavailable(); }

    /// <summary>Allocated length in bytes.</summary>
    public int MaxLength => throw MediaFactory.Unavailable();

    /// <summary>Locks the buffer for access.</summary>
    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength) => throw MediaFactory.Unavailable();

    /// <summary>Unlocks the buffer.</summary>
    public void Unlock() => throw MediaFactory.Unavailable();
}
