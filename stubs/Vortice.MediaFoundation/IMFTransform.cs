// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>A Media Foundation transform.</summary>
public class IMFTransform : ComObject
{
    /// <summary>Wraps a native pointer.</summary>
    public IMFTransform(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>The transform attributes.</summary>
    public IMFAttributes Attributes => throw MediaFactory.Unavailable();

    /// <summary>Sends a message to the transform.</summary>
    public void ProcessMessage(TMessageType message, UIntPtr param) => throw MediaFactory.Unavailable();

    /// <summary>Describes an output stream.</summary>
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamId) => throw MediaFactory.Unavailable();

    /// <summary>Delivers an input sample.</summary>
    public void ProcessInput(int inputStreamId, IMFSample sample, int flags) => throw MediaFactory.Unavailable();

    /// <summary>Produces output.</summary>
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status) => throw MediaFactory.Unavailable();

    /// <summary>Sets the output type.</summary>
    public void SetOutputType(int outputStreamId, IMFMediaType type, int flags) => throw MediaFactory.Unavailable();

    /// <summary>Sets the input type.</summary>
    public void SetInputType(int inputStreamId, IMFMediaType type, int flags) => throw MediaFactory.Unavailable();
}
