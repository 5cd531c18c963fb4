namespace AlvaTo.ScreenShare.Worker.WebRtc;

/// <summary>Converts capture times to the 90 kHz RTP video clock.</summary>
public static class CaptureTimestamp
{
    /// <summary>
    /// Capture time in 90 kHz units. TimeSpan ticks are 100 ns, so one tick is 0.009 units:
    /// 1 s (10,000,000 ticks) gives 90,000.
    /// </summary>
    public static long To90Khz(TimeSpan timestamp) => timestamp.Ticks * 9 / 1000;
}
