// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// Media Foundation entry points. Here Media Foundation is absent: <see cref="MFStartup"/> fails the
/// way the real call does when mfplat.dll cannot be loaded, and nothing past it can be reached.
/// </summary>
public static class MediaFactory
{
    /// <summary>The library that carries Media Foundation on Windows.</summary>
    private const string PlatformLibrary = "mfplat.dll";

    /// <summary>Starts Media Foundation; throws <see cref="DllNotFoundException"/> here.</summary>
    public static Result MFStartup(bool useLightVersion = false) => throw Unavailable();

    /// <summary>Shuts Media Foundation down.</summary>
    public static Result MFShutdown() => throw Unavailable();

    /// <summary>Enumerates transforms of a category.</summary>
    public static IMFActivateCollection MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType) => throw Unavailable();

    /// <summary>Wraps a DXGI surface as a media buffer.</summary>
    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, int subresourceIndex, bool bottomUpWhenLinear) => throw Unavailable();

    /// <summary>Creates an empty sample.</summary>
    public static IMFSample MFCreateSample() => throw Unavailable();

    /// <summary>Creates a system-memory buffer.</summary>
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Unavailable();

    /// <summary>Creates a 2-D system-memory buffer.</summary>
    public static IMFMediaBuffer MFCreate2DMediaBuffer(int width, int height, int fourCC, bool bottomUp) => throw Unavailable();

    /// <summary>Creates a DXGI device manager.</summary>
    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw Unavailable();

    /// <summary>Creates an empty media type.</summary>
    public static IMFMediaType MFCreateMediaType() => throw Unavailable();

    /// <summary>Creates an attribute store.</summary>
    public static IMFAttributes MFCreateAttributes(int initialSize = 0) => throw Unavailable();

    /// <summary>Sets a width/height pair attribute.</summary>
    public static Result MFSetAttributeSize(IMFAttributes attributes, Guid key, uint width, uint height) => throw Unavailable();

    /// <summary>Sets a numerator/denominator pair attribute.</summary>
    public static Result MFSetAttributeRatio(IMFAttributes attributes, Guid key, uint numerator, uint denominator) => throw Unavailable();

    /// <summary>Enumerates the video capture devices.</summary>
    public static IMFActivateCollection MFEnumVideoDeviceSources() => throw Unavailable();

    /// <summary>Creates a source reader over a media source.</summary>
    public static IMFSourceReader MFCreateSourceReaderFromMediaSource(IMFMediaSource source, IMFAttributes? attributes) => throw Unavailable();

    /// <summary>What every call reports here: the platform library is missing.</summary>
    internal static DllNotFoundException Unavailable() =>
        new($"Unable to load DLL '{PlatformLibrary}' or one of its dependencies: Media Foundation is not installed on this machine.");
}
