namespace AlvaTo.WebRTC;

/// <summary>
/// 네이티브 래퍼가 실패 상태 코드를 반환했을 때 던지는 예외.
/// NativeStatus에 원본 코드를 보존해 상위에서 분기 가능.
/// </summary>
public sealed class WebRtcNativeException : Exception
{
    public int NativeStatus { get; }

    /// <summary>
    /// NativeStatus holds the raw status code from the native call, so callers can branch on it
    /// without parsing the message.
    /// </summary>
    public WebRtcNativeException(string message, int nativeStatus)
        : base(message)
    {
        NativeStatus = nativeStatus;
    }

    public WebRtcNativeException(string message, int nativeStatus, Exception inner)
        : base(message, inner)
    {
        NativeStatus = nativeStatus;
    }
}
