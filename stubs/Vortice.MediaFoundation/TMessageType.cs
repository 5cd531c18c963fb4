// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
namespace Vortice.MediaFoundation;

/// <summary>MFT_MESSAGE_TYPE.</summary>
public enum TMessageType
{
    /// <summary>Flush.</summary>
    Flush = 0x0,
    /// <summary>Set the Direct3D manager.</summary>
    SetD3DManager = 0x2,
    /// <summary>Streaming begins.</summary>
    NotifyBeginStreaming = 0x10000000,
    /// <summary>End of stream.</summary>
    NotifyEndOfStream = 0x10000002,
    /// <summary>Start of stream.</summary>
    NotifyStartOfStream = 0x10000003,
}
