// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>A media source.</summary>
public class IMFMediaSource : ComObject
{
    /// <summary>Wraps a native pointer.</summary>
    public IMFMediaSource(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Shuts the source down.</summary>
    public void Shutdown() => throw MediaFactory.Unavailable();
}
