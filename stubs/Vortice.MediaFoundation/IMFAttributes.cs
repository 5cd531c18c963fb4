// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>Attribute store of a Media Foundation object.</summary>
public class IMFAttributes : ComObject
{
    /// <summary>Wraps a native pointer.</summary>
    public IMFAttributes(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Sets a GUID attribute.</summary>
    public void Set(Guid key, Guid value) => throw MediaFactory.Unavailable();

    /// <summary>Sets a UINT32 attribute.</summary>
    public void Set(Guid key, uint value) => throw MediaFactory.Unavailable();

    /// <summary>Reads a UINT32 attribute.</summary>
    public uint GetUInt32(Guid key) => throw MediaFactory.Unavailable();

    /// <summary>Reads a string attribute.</summary>
    public string GetString(Guid key) => throw MediaFactory.Unavailable();
}
