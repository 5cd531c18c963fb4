// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>A media type.</summary>
public class IMFMediaType : IMFAttributes
{
    /// <summary>Wraps a native pointer.</summary>
    public IMFMediaType(IntPtr nativePtr) : base(nativePtr) { }
}
