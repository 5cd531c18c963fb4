namespace AlvaTo.Service.Backend;

/// <summary>
/// This mirrors MonitorStartedEventArgs without the stream lists. SessionId stays null unless it is
/// supplied.
/// </summary>
public sealed class MonitorStoppedEventArgs : EventArgs
{
    public MonitorStoppedEventArgs(
        string eventName,
        string clientId,
        string teacherId,
        string roomId,
        string peerId,
        IReadOnlyList<string>? targetClientIds = null,
        string? sessionId = null)
    {
        EventName = eventName;
        ClientId = clientId;
        TeacherId = teacherId;
        RoomId = roomId;
        PeerId = peerId;
        // A null target list becomes empty, so consumers can enumerate it without a null check.
        TargetClientIds = targetClientIds ?? Array.Empty<string>();
        SessionId = sessionId;
    }

    public string EventName { get; }

    public string ClientId { get; }

    public string TeacherId { get; }

    public string RoomId { get; }

    public string PeerId { get; }

    public IReadOnlyList<string> TargetClientIds { get; }

    public string? SessionId { get; }
}
