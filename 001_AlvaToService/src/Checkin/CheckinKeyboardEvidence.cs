namespace AlvaTo.Service.Checkin;

/// <summary>Builds conservative onboarding evidence from an adapter-owned rolling key timestamp window.</summary>
public static class CheckinKeyboardEvidence
{
    /// <summary>
    /// Returns evidence only for runtime consecutive key-down samples less than 1.5 seconds apart. The result is a
    /// source locator plus count/duration; raw character or virtual-key values never cross the service contract.
    /// </summary>
    public static CheckinKeyboardCalibrationEvidence? Create(IEnumerable<DateTimeOffset> keyTimestamps,
                                                             CheckinCalibratedThresholdProvider provider,
                                                             DateTimeOffset now)
    {
        // Null arguments throw at once. An empty sequence is not an error and yields null below.
        ArgumentNullException.ThrowIfNull(keyTimestamps);
        ArgumentNullException.ThrowIfNull(provider);

        // Only the six most recent distinct samples that are not in the future are considered.
        DateTimeOffset[] ordered = keyTimestamps.Where(t => t != default && t <= now).Distinct().Order().TakeLast(6).ToArray();
        // If the last key is already 1.5 seconds old, the burst has ended and yields no evidence.
        if (ordered.Length < 2 || now - ordered[^1] >= TimeSpan.FromMilliseconds(1500)) return null;

        // Walk back from the newest sample while each gap stays under 1.5 s. Example: keys at 0,
        // 0.4, 2.5, 2.9 and 3.2 s stop at index 2 because of the 2.1 s gap.
        int start = ordered.Length - 1;
        while (start > 0 && ordered[start] - ordered[start - 1] < TimeSpan.FromMilliseconds(1500)) start--;
        int intervalCount = ordered.Length - start - 1;
        if (intervalCount == 0) return null;

        // Average gap in milliseconds per interval. With the example above, (3200 - 2500) / 2 =
        // 350.
        double meanIntervalMs = (ordered[^1] - ordered[start]).TotalMilliseconds / intervalCount;
        return provider.CreateKeyboardEvidence(meanIntervalMs, intervalCount, ordered[^1]);
    }
}
