using System.Runtime.InteropServices;

using static AlvaTo.WebRTC.Interop.NativeMethods;

namespace AlvaTo.WebRTC;

/// <summary>
/// SFU mediasoup producer 한 개 (send transport 에서 dynamic 생성). stats 조회와 해제를 제공한다.
/// </summary>
public sealed class WebRtcProducer : IDisposable
{
    /// <summary>
    /// Raw handle with no SafeHandle, so nothing releases it unless Dispose runs.
    /// </summary>
    private nint _handle;

    internal WebRtcProducer(nint h)
    {
        _handle = h;
    }

    /// <summary>producer stats JSON snapshot 을 반환한다.</summary>
    public string? GetStatsJson()
    {
        if (_handle == 0)
        {
            return null;
        }

        nint p = fp_producer_get_stats(_handle);
        if (p == 0)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUTF8(p);
        }
        finally
        {
            fp_string_free(p);
        }
    }

    public void Dispose()
    {
        // Zeroing after release makes repeated Dispose calls do nothing and makes GetStatsJson
        // return null afterward.
        if (_handle != 0)
        {
            fp_producer_release(_handle);
            _handle = 0;
        }
    }
}
