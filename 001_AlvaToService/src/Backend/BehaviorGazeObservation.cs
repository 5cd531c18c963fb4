/*
 * Immutable gaze reading for one session and client: state, time, direction and yaw.
 */
namespace AlvaTo.Service.Backend;

internal sealed record BehaviorGazeObservation(
    string SessionId,
    string ClientId,
    string State,
    DateTimeOffset Timestamp,
    string GazeDirection,
    double GazeYawDeg);
