// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
namespace Vortice.MediaFoundation;

/// <summary>MFT_OUTPUT_DATA_BUFFER.</summary>
public struct OutputDataBuffer
{
    /// <summary>Output stream id.</summary>
    public int StreamID;
    /// <summary>The sample, given or produced.</summary>
    public IMFSample? Sample;
    /// <summary>Status flags.</summary>
    public int Status;
    /// <summary>Events the transform returned.</summary>
    public IMFCollection? Events;
}
