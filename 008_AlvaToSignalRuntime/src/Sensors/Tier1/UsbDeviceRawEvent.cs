using AlvaTo.SignalRuntime.Core;

namespace AlvaTo.SignalRuntime.Sensors.Tier1;

/// <summary>
/// A USB device arriving or leaving. <paramref name="Inserted"/> is true for an arrival and false
/// for a removal; <paramref name="Vid"/> and <paramref name="Pid"/> are the vendor and product ids
/// when the device reports them.
/// </summary>
public sealed record UsbDeviceRawEvent(
    DateTimeOffset Timestamp,
    string DeviceId,
    string FriendlyName,
    string? Vid,
    string? Pid,
    bool Inserted) : RawEvent(Timestamp);
