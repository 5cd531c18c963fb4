// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>A media sample.</summary>
public class IMFSample : IMFAttributes
{
    /// <summary>Wraps a native pointer.</summary>
    public IMFSample(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Presentation time in 100 ns units.</summary>
    public long SampleTime { get => throw MediaFactory.Unavailable(); set => throw MediaFactory.Unavailable(); }

    /// <summary>Duration in 100 ns units.</summary>
    public long SampleDuration { get => throw MediaFactory.Unavailable(); set => throw MediaFactory.Unavailable(); }

    /// <summary>Appends a buffer.</summary>
    public void AddBuffer(IMFMediaBuffer buffer) => throw MediaFactory.Unavailable();

    /// <summary>Joins the buffers into one.</summary>
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw MediaFactory.Unavailable();
}
