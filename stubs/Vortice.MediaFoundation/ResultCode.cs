// Stand-in for the Vortice.MediaFoundation package (not served here): Media Foundation on a machine
// without it. Only the members the worker (002), the signal runtime (008) and the student UI (004) call.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>Media Foundation result codes.</summary>
public static class ResultCode
{
    /// <summary>MF_E_TRANSFORM_NEED_MORE_INPUT.</summary>
    public static readonly Result TransformNeedMoreInput = unchecked((int)0xC00D6D72);

    /// <summary>MF_E_TRANSFORM_STREAM_CHANGE.</summary>
    public static readonly Result TransformStreamChange = unchecked((int)0xC00D6D61);
}
