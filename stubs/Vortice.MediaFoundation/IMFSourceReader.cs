// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>Reads samples from a media source.</summary>
public class IMFSourceReader : ComObject
{
    /// <summary>Wraps a native pointer.</summary>
    public IMFSourceReader(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Sets the output type of a stream.</summary>
    public void SetCurrentMediaType(SourceReaderIndex readerIndex, IMFMediaType mediaType) => throw MediaFactory.Unavailable();

    /// <summary>Reads the next sample; null when the reader returned only a stream event.</summary>
    public IMFSample? ReadSample(SourceReaderIndex readerIndex, int controlFlags, out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp) => throw MediaFactory.Unavailable();
}
