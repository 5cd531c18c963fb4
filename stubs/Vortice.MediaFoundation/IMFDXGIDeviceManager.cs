// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>Shares a Direct3D device with transforms.</summary>
public class IMFDXGIDeviceManager : ComObject
{
    /// <summary>Wraps a native pointer.</summary>
    public IMFDXGIDeviceManager(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Sets the device.</summary>
    public Result ResetDevice(ComObject device) => throw MediaFactory.Unavailable();
}
