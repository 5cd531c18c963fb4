// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>An activation object.</summary>
public class IMFActivate : IMFAttributes
{
    /// <summary>Wraps a native pointer.</summary>
    public IMFActivate(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>The friendly name of the object.</summary>
    public string FriendlyName => throw MediaFactory.Unavailable();

    /// <summary>Creates the object.</summary>
    public T ActivateObject<T>() where T : ComObject => throw MediaFactory.Unavailable();
}
