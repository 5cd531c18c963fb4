/*
 * Names ICE candidate kinds with fixed integer values; Unknown is zero, the default.
 */
namespace AlvaTo.WebRTC;

public enum IceCandidateKind
{
    Unknown = 0,
    Host = 1,
    ServerReflexive = 2,
    PeerReflexive = 3,
    Relay = 4,
    Diagnostic = 5,
}
