// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>A 2-D media buffer.</summary>
public class IMF2DBuffer : ComObject
{
    /// <summary>Wraps a native pointer.</summary>
    public IMF2DBuffer(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Locks the buffer and returns its scan line 0 and pitch.</summary>
    public void Lock2D(out IntPtr scanline0, out int pitch) => throw MediaFactory.Unavailable();

    /// <summary>Unlocks the buffer.</summary>
    public void Unlock2D() => throw MediaFactory.Unavailable();
}
