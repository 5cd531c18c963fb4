// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
namespace Vortice.MediaFoundation;

/// <summary>_MFT_PROCESS_OUTPUT_FLAGS.</summary>
[Flags]
public enum ProcessOutputFlags
{
    /// <summary>No flags.</summary>
    None = 0,
}
