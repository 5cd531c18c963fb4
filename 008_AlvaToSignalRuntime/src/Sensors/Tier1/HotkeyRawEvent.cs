using AlvaTo.SignalRuntime.Core;

namespace AlvaTo.SignalRuntime.Sensors.Tier1;

/// <summary>
/// A watched keyboard shortcut was pressed. <paramref name="Hotkey"/> is its name, written as the
/// keys joined without separators (for example "CtrlC", "AltF4", "PrintScreen").
/// </summary>
public sealed record HotkeyRawEvent(DateTimeOffset Timestamp, string Hotkey) : RawEvent(Timestamp);
