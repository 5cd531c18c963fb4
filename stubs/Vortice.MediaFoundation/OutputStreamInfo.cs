// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
namespace Vortice.MediaFoundation;

/// <summary>MFT_OUTPUT_STREAM_INFO.</summary>
public struct OutputStreamInfo
{
    /// <summary>MFT_OUTPUT_STREAM_* flags.</summary>
    public int Flags;
    /// <summary>Minimum output buffer size.</summary>
    public int Size;
}
