// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>A collection of objects (output events).</summary>
public class IMFCollection : ComObject
{
    /// <summary>Wraps a native pointer.</summary>
    public IMFCollection(IntPtr nativePtr) : base(nativePtr) { }
}
