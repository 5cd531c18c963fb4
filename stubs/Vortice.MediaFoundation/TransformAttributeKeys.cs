// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
namespace Vortice.MediaFoundation;

/// <summary>Transform attribute keys.</summary>
public static class TransformAttributeKeys
{
    /// <summary>MFT_FRIENDLY_NAME_Attribute.</summary>
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");

    /// <summary>MF_TRANSFORM_ASYNC.</summary>
    public static readonly Guid TransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");

    /// <summary>MF_TRANSFORM_ASYNC_UNLOCK.</summary>
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
}
