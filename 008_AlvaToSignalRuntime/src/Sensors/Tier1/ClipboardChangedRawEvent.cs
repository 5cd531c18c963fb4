using AlvaTo.SignalRuntime.Core;

namespace AlvaTo.SignalRuntime.Sensors.Tier1;

/// <summary>
/// The clipboard content was replaced. <paramref name="Kind"/> names the content format (for
/// example "Text" or "Image"); <paramref name="ContentLength"/> is its size when known. The content
/// itself is never carried.
/// </summary>
public sealed record ClipboardChangedRawEvent(
    DateTimeOffset Timestamp,
    string Kind,
    int? ContentLength) : RawEvent(Timestamp);
