// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
namespace Vortice.MediaFoundation;

/// <summary>MF_SOURCE_READER_* stream indexes.</summary>
public enum SourceReaderIndex
{
    /// <summary>The first video stream.</summary>
    FirstVideoStream = unchecked((int)0xFFFFFFFC),
}
