// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
namespace Vortice.MediaFoundation;

/// <summary>Source reader attribute keys.</summary>
public static class SourceReaderAttributeKeys
{
    /// <summary>MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING.</summary>
    public static readonly Guid EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");

    /// <summary>MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS.</summary>
    public static readonly Guid ReadwriteEnableHardwareTransforms = new("a634a91c-822b-41b9-a494-4de4643612b0");
}
