using System.Runtime.InteropServices;

namespace AlvaTo.ScreenShare.Worker.Encoding.MediaFoundation;

/// <summary>
/// Managed <see cref="IMFAsyncCallback"/> handed to IMFMediaEventGenerator.BeginGetEvent: each
/// Invoke passes the raw IMFAsyncResult pointer to the action given at construction.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
internal sealed class MfAsyncCallbackBridge : IMFAsyncCallback
{
    /// <summary>E_NOTIMPL: lets Media Foundation use the default flags and work queue.</summary>
    private const int ENotImpl = unchecked((int)0x80004001);

    private readonly Action<IntPtr> _onInvoke;

    /// <param name="onInvoke">Called on the Media Foundation work queue thread with the async result.</param>
    public MfAsyncCallbackBridge(Action<IntPtr> onInvoke)
    {
        ArgumentNullException.ThrowIfNull(onInvoke);
        _onInvoke = onInvoke;
    }

    /// <inheritdoc />
    public int GetParameters(out uint pdwFlags, out uint pdwQueue)
    {
        pdwFlags = 0;
        pdwQueue = 0;
        return ENotImpl;
    }

    /// <inheritdoc />
    public int Invoke(nint pAsyncResult)
    {
        _onInvoke(pAsyncResult);
        return 0;
    }
}
