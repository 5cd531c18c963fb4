// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
namespace Vortice.MediaFoundation;

/// <summary>MFVideoInterlaceMode.</summary>
public enum VideoInterlaceMode
{
    /// <summary>Progressive frames.</summary>
    Progressive = 2,
}
