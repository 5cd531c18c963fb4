// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
namespace Vortice.MediaFoundation;

/// <summary>Video subtypes.</summary>
public static class VideoFormatGuids
{
    /// <summary>MFVideoFormat_H264.</summary>
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");

    /// <summary>MFVideoFormat_NV12.</summary>
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");

    /// <summary>MFVideoFormat_RGB32.</summary>
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");
}
