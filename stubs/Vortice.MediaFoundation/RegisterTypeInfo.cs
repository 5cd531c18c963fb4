// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
namespace Vortice.MediaFoundation;

/// <summary>MFT_REGISTER_TYPE_INFO.</summary>
public struct RegisterTypeInfo
{
    /// <summary>Major type.</summary>
    public Guid GuidMajorType;
    /// <summary>Subtype.</summary>
    public Guid GuidSubtype;
}
