/*
 * Names peer connection states with fixed integer values; New is zero, the default.
 */
namespace AlvaTo.WebRTC;

public enum PeerConnectionState
{
    New = 0,
    Connecting = 1,
    Connected = 2,
    Disconnected = 3,
    Failed = 4,
    Closed = 5,
}
