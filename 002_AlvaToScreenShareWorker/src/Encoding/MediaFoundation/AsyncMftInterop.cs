namespace AlvaTo.ScreenShare.Worker.Encoding.MediaFoundation;

/// <summary>Interface ids the async hardware MFT path queries for by hand.</summary>
internal static class AsyncMftInterop
{
    /// <summary>IID of IMFMediaEventGenerator (mfobjects.h), the same as <see cref="IMFMediaEventGenerator"/>'s GUID.</summary>
    public static readonly Guid IID_IMFMediaEventGenerator = new("2CD0BD52-BCD5-4B89-B62C-EADC0C031E7D");
}
