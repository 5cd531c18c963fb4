// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
namespace Vortice.MediaFoundation;

/// <summary>Major media types.</summary>
public static class MediaTypeGuids
{
    /// <summary>MFMediaType_Video.</summary>
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}
