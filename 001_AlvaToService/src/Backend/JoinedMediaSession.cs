namespace AlvaTo.Service.Backend;

/// <summary>
/// One successful join-room on one media socket. A rejoin with the same result keeps the same
/// instance, so consumers can compare sessions by reference or value.
/// </summary>
/// <param name="Generation">Counter of distinct joins; a new room or socket gets the next value.</param>
/// <param name="Socket">The socket the room was joined on.</param>
/// <param name="RoomId">The joined media room.</param>
/// <param name="PeerId">The peer id sent with join-room (the client id).</param>
/// <param name="MediaClientId">The id the media server returned in its ack, when it sent one.</param>
public sealed record JoinedMediaSession(
    long Generation,
    IMediaServerSocket Socket,
    string RoomId,
    string PeerId,
    string? MediaClientId);
