/*
 * Names ICE connection states with fixed integer values; New is zero, the default.
 */
namespace AlvaTo.WebRTC;

public enum IceConnectionState
{
    New = 0,
    Checking = 1,
    Connected = 2,
    Completed = 3,
    Failed = 4,
    Disconnected = 5,
    Closed = 6,
}
