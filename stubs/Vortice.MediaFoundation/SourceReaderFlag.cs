// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
namespace Vortice.MediaFoundation;

/// <summary>MF_SOURCE_READER_FLAG.</summary>
[Flags]
public enum SourceReaderFlag
{
    /// <summary>An error occurred.</summary>
    Error = 0x1,
    /// <summary>End of stream.</summary>
    EndOfStream = 0x2,
}
